/*
 * Declares a single Disposing event with the plain EventHandler signature.
 */
using System;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IDisposing
    {
        event EventHandler Disposing;
    }
}
