/*
 * Declares an extension of IElementState that adds no members, so it serves only as a type marker.
 */
namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateEnabled : IElementState
    {
    }

}
