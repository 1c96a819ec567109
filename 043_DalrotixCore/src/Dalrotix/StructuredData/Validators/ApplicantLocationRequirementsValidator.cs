/*
 * The constructor registers a single required name property for ApplicantLocationRequirements
 * objects, and this class adds no other rule.
 */
using Dalrotix.StructuredData;
using Dalrotix.Core.StructuredData;
using Dalrotix.Common.Extensions;

namespace Dalrotix.StructuredData.Validators
{
    internal class ApplicantLocationRequirementsValidator : GoogleStructuredDataValidator
    {
        private static string[] _countryCodes;

        public ApplicantLocationRequirementsValidator()
            : base("ApplicantLocationRequirements")
        {
            this.AddValidatorProperty(new ValidatorProperty()
            {
                Name = "name", 
                Constraint = ValidationConstraint.Required
            });
        }
    }
}
