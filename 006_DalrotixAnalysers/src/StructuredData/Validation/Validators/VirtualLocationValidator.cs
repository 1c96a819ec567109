/*
 * Validates VirtualLocation objects, requiring url and recommending name, and passes the base a
 * null display name and false.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class VirtualLocationValidator : GoogleStructuredDataValidator
{
    public VirtualLocationValidator()
        : base(TypeRules, "VirtualLocation", null, false)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        // Ref: https://schema.org/VirtualLocation
        new()
        {
            Name = "url",
            Constraint = ValidationConstraint.Required
        },
        new()
        {
            Name = "name",
            Constraint = ValidationConstraint.Recommended
        }
    ];
}
