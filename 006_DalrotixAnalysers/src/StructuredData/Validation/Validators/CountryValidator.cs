/*
 * Validates Country with one rule, a required name, the same as CityValidator. No further checks
 * are added here.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class CountryValidator : GoogleStructuredDataValidator
{
    public CountryValidator() : base(TypeRules, "Country") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required }
    ];
}
