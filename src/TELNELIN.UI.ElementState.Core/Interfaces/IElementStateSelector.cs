/*
 * A state value handler attached to a Selector such as a ListBox or ComboBox.
 */
using System.Windows.Controls.Primitives;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateSelector : IElementStateValue
    {
        Selector Select { get; set; }
    }

}
