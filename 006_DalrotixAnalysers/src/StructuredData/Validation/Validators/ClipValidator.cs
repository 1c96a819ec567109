/*
 * Validates Clip objects. Name, startOffset and url are required, while endOffset is only
 * recommended. The static table is shared by every instance, and no object-level checks are added.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class ClipValidator : GoogleStructuredDataValidator
{
    public ClipValidator() : base(TypeRules, "Clip") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty{ Name = "name", Constraint = ValidationConstraint.Required },
        new ValidatorProperty{ Name = "startOffset", Constraint = ValidationConstraint.Required },
        new ValidatorProperty{ Name = "url", Constraint = ValidationConstraint.Required },
        new ValidatorProperty{ Name = "endOffset", Constraint = ValidationConstraint.Recommended }
    ];
}
