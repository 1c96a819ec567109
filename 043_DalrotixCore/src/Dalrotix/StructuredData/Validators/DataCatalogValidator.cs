/*
 * Registers includedInDataCatalog as the only recommended property of DataCatalog objects, with no
 * required properties or custom checks.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class DataCatalogValidator : GoogleStructuredDataValidator
    {
        public DataCatalogValidator() 
            : base("DataCatalog")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "includedInDataCatalog", Constraint = ValidationConstraint.Recommended });
        }
    }
}
