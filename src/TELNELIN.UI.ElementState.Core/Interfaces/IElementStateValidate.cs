/*
 * Declares a Validate event whose handlers take the element and return a bool.
 */
namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateValidate
    {
        event AdditionalEventHandler Validate;       
    }

    public delegate bool AdditionalEventHandler(System.Windows.FrameworkElement element);
}
