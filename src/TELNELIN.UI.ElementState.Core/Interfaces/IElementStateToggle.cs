/*
 * A ToggleButton value handler with an OnClick entry point and an inherited Validate event.
 */
using System.Windows.Controls.Primitives;

namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateToggle : IElementStateValue, IElementStateValidate
    {
        ToggleButton Toggle { get; set; }
        void OnClick();
        
    }
}
