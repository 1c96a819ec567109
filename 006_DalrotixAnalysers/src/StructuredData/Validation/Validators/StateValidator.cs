/*
 * Requires a name on a State object and adds no other checks or callbacks.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class StateValidator : GoogleStructuredDataValidator
{
    public StateValidator()
        : base(TypeRules, "State")
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "name",
            Constraint = ValidationConstraint.Required
        }
    ];
}
