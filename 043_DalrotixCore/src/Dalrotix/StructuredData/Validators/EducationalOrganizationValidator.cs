/*
 * Validates educational organizations on top of OrganizationValidator, passing only the type name
 * to its constructor. It registers the required name, address and contactPoint plus several
 * recommended fields. ValidateObject adds a single check that an address country is a country
 * code.
 */
using System;
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class EducationalOrganizationValidator : OrganizationValidator
    {
        public EducationalOrganizationValidator() 
            : base("EducationalOrganization")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "address", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "contactPoint", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "Identification", Constraint = ValidationConstraint.Recommended });
            AddValidatorProperty(new ValidatorProperty { Name = "hasCredential", Constraint = ValidationConstraint.Recommended });
            // subOrganization is tied to the EducationalSubOrganization thing.
            AddValidatorProperty(new ValidatorProperty { Name = "subOrganization", Constraint = ValidationConstraint.Recommended, Thing = "EducationalSubOrganization" });
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // base.ValidateObject is not called here. Only the first address is examined, and a
            // plain-value address or one without addressCountry gets no country check.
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
