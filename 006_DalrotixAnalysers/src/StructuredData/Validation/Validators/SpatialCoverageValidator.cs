/*
 * Requires geo on a SpatialCoverage object, passing Place as a second name to the base validator,
 * and adds no other checks.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class SpatialCoverageValidator : GoogleStructuredDataValidator
{
    public SpatialCoverageValidator()
        : base(TypeRules, "SpatialCoverage", "Place")
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "geo",
            Constraint = ValidationConstraint.Required
        }
    ];
}
