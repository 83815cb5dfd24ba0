/*
 * Exposes a read-write IsSelected flag for implementers.
 */
namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface ISelectable
    {
        bool IsSelected { get; set; }
    }
}
