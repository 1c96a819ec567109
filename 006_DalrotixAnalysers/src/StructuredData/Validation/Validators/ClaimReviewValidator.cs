
/*
 * Adds no rules or checks of its own for ClaimReview beyond the base validator.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class ClaimReviewValidator : GoogleStructuredDataValidator
{
    public ClaimReviewValidator() : base("ClaimReview", false) { }
}
