/*
 * Review of the model's warnings; WarningReviewService's members are declared in its other part.
 */
namespace RalnoVan.VelteTec.Interfaces
{
    public interface IWarningReviewService
    {
    }
}
