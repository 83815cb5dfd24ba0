/*
 * An element state that takes several entries, each with an optional condition object,
 * BooleanOperator or Func<object, bool> comparison.
 */
using System;
using TELNELIN.UI.ElementState.Core.Enums;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateMultiple : IElementState
    {
        void AddEntry(object entry);
        void AddEntry(object entry, object condition);
        void AddEntry(object entry, object condition, BooleanOperator bo);
        void AddEntry(object entry, BooleanOperator bo);
        void AddEntry(object entry, Func<object, bool> boolCompare);
    }

}
