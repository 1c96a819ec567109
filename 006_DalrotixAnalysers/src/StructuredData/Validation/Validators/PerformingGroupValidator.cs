/*
 * Validates PerformingGroup objects with a single recommended name rule. No validation hook is
 * overridden.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class PerformingGroupValidator : GoogleStructuredDataValidator
{
    public PerformingGroupValidator() : base(TypeRules, "PerformingGroup", default, false)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "name",
            Constraint = ValidationConstraint.Recommended
        }
    ];
}
