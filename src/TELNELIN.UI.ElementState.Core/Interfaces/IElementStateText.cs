/*
 * A text box value handler that also exposes SubmitValue as an explicit call.
 */
using System.Windows.Controls;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateText : IElementStateValue
    {
        TextBox TextBox { get; set; }
        void SubmitValue();
    }

}
