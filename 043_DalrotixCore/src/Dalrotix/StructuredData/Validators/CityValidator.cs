/*
 * Requires a name on City objects and adds no checks beyond the one property it registers with the
 * base validator.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class CityValidator : GoogleStructuredDataValidator
    {
        public CityValidator()
            :base("City")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
        }
        
    }
}
