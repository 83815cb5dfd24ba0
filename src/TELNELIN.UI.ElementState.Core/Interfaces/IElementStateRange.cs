/*
 * A replaceable state value handler for a RangeBase control, with flags for when validation runs
 * and whether it notifies, plus MarginMin and MarginMax values.
 */
using System;
using System.Windows.Controls.Primitives;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateRange : IElementStateValue, IElementStateReplaceable
    {
        RangeBase Range { get; set; }
        bool ValidateOnMouseUp { get; set; }
        bool ValidateMinimaMaximaOnValueChange { get; set; }
        bool ValidateNotify { get; set; }
        double MarginMin { get; set; }
        double MarginMax { get; set; }
    }

}
