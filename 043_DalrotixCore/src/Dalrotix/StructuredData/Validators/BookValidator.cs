/*
 * Validates Book structured data: the constructor registers which properties the base validator
 * should demand or suggest, and ValidateObject adds one country check on an address. The base
 * class gets its settings from the constructor call. author and workExample are tied to the Person
 * and WorkExample things, and @id uses the shared ValidateId callback.
 */
using System;
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class BookValidator : GoogleStructuredDataValidator
    {
        public BookValidator() 
            : base("Book", true)
        {
            AddValidatorProperty(new ValidatorProperty { Name = "author", Constraint = ValidationConstraint.Required, Thing = "Person" });
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "url", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "workExample", Constraint = ValidationConstraint.Required, Thing = "WorkExample" });
            AddValidatorProperty(new ValidatorProperty { Name = "@id", Constraint = ValidationConstraint.Recommended, Validate = ValidateId });
            AddValidatorProperty(new ValidatorProperty { Name = "sameAs", Constraint = ValidationConstraint.Recommended });
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Names match case-insensitively and only the first address property is checked. A
            // missing address, or one given as a plain value with no nested object, skips the
            // country check.
            var address = @object.Properties.FirstOrDefault(p => p.Name.Equals("address", StringComparison.InvariantCultureIgnoreCase));
            if (address != null && address.Object != null)
            {
                var addressCountry = address.Object.Properties.FirstOrDefault(p => p.Name.Equals("addressCountry", StringComparison.InvariantCultureIgnoreCase));
                if (addressCountry != null)
                {
                    CheckIsCountryCode(addressCountry);
                }
            }
        }
    }
}
