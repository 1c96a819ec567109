/*
 * Validates City with one rule, a required name, and no further checks of its own.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class CityValidator : GoogleStructuredDataValidator
{
    public CityValidator() : base(TypeRules, "City") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required }
    ];
}
