/*
 * Declares ReplaceValueEntry, which takes the new entry as an untyped object.
 */
namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateReplaceable
    {
        void ReplaceValueEntry(object entry);
    }
}
