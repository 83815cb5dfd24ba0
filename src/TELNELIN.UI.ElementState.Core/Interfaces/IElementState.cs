/*
 * A value-based state handler bound to any FrameworkElement through Element.
 */
using System.Windows;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementState : IElementStateValue
    {
        FrameworkElement Element { get; set; }
    }

}
