/*
 * A state value handler attached to a ButtonBase, the common button base class.
 */
using System.Windows.Controls.Primitives;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateClick : IElementStateValue
    {
        ButtonBase Click { get; set; }
    }

}
