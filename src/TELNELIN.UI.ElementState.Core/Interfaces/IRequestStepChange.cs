/*
 * Declares a single parameterless ChangeStep request.
 */
namespace TELNELIN.UI.ElementState.Core.Interfaces
{
    public interface IRequestStepChange
    {
        void ChangeStep();
    }
}
