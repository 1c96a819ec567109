/*
 * Lists the properties a Clip needs: name, startOffset and url are required and endOffset is
 * recommended, with the checking left to the base validator through these registrations.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class ClipValidator : GoogleStructuredDataValidator
    {
        public ClipValidator() 
            : base("Clip")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "startOffset", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "url", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "endOffset", Constraint = ValidationConstraint.Recommended });
        }
    }
}
