/*
 * Requires name and address on EducationalSubOrganization objects, registering just those two
 * properties and adding no custom validation logic of its own.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class EducationalSubOrganizationValidator : GoogleStructuredDataValidator
    {
        public EducationalSubOrganizationValidator() 
            : base("EducationalSubOrganization")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "address", Constraint = ValidationConstraint.Required });
        }
    }
}
