/*
 * Validates ApplicantLocationRequirements with a single rule, a required name. No further checks
 * are added beyond the base validator.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class ApplicantLocationRequirementsValidator : GoogleStructuredDataValidator
{
    public ApplicantLocationRequirementsValidator() : base(TypeRules, "ApplicantLocationRequirements") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty{ Name = "name", Constraint = ValidationConstraint.Required }
    ];
}
