/*
 * Validates BroadcastEvent with three required properties: startDate, endDate and isLiveBroadcast.
 * No recommended properties or object-level checks are added here.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class BroadcastEventValidator : GoogleStructuredDataValidator
{
    public BroadcastEventValidator() : base(TypeRules, "BroadcastEvent") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty{ Name = "endDate", Constraint = ValidationConstraint.Required },
        new ValidatorProperty{ Name = "isLiveBroadcast", Constraint = ValidationConstraint.Required },
        new ValidatorProperty{ Name = "startDate", Constraint = ValidationConstraint.Required }
    ];
}
