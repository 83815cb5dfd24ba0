/*
 * Supplies an element-reported edit flag that IsInEditMode combines with focus checks.
 */
namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IEditMode
    {
        bool IsInEditMode { get; }
    }
}
