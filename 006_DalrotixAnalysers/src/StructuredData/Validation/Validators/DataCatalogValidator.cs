/*
 * Validates DataCatalog with one recommended property, includedInDataCatalog, and no object-level
 * checks of its own.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class DataCatalogValidator : GoogleStructuredDataValidator
{
    public DataCatalogValidator() : base(TypeRules, "DataCatalog") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty{ Name = "includedInDataCatalog", Constraint = ValidationConstraint.Recommended }
    ];
}
