/*
 * Requires a name on Country objects, registering that single property with the base validator and
 * adding no custom checks.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class CountryValidator : GoogleStructuredDataValidator
    {
        public CountryValidator()
            : base("Country")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
        }

        private static string[] _countryCodes;
    }
}
