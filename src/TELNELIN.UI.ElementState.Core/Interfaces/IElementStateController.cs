/*
 * Read and write policy flags that every IElementStateValue handler also carries.
 */
namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IElementStateController
    {
        bool ReadOnly { get; set; }
        bool WriteOnlyOnUserEdit { get; set; }
    }

}
