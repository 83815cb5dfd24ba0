/*
 * A state value handler attached to a WPF Label control.
 */
using System.Windows.Controls;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateLabel : IElementStateValue
    {
        Label Label { get; set; }
    }

}
