/*
 * Validates Course data, requiring name and description and checking that a recommended provider
 * is typed as an organization.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class CourseValidator : GoogleStructuredDataValidator
    {
        public CourseValidator() 
            : base("Course", true)
        {
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "description", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "provider", Constraint = ValidationConstraint.Recommended, Validate = ValidateProvider });
        }

        private void ValidateProvider(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Object == null)
            {
                return;
            }

            // The check passes whenever Organization appears in the provider's TypeSubTypes. A
            // provider given as a plain value skips it. A failure marks the provider property
            // itself instead of adding a missing entry.
            if (!property.Object.TypeSubTypes.Contains("Organization"))
            {
                property.Error = ErrorType.CourseProviderIsNotAnOrganization;
            }
        }
    }
}
