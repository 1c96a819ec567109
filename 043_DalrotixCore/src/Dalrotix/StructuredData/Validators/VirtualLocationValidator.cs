/*
 * Requires url and recommends name on VirtualLocation entities, with no custom checks or type
 * constraints on either.
 */
namespace Dalrotix.StructuredData.Validators
{
    using Dalrotix.Core.StructuredData;

    internal class VirtualLocationValidator : GoogleStructuredDataValidator
    {
        public VirtualLocationValidator() : base("VirtualLocation")
        {
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "url",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "name",
                Constraint = ValidationConstraint.Recommended
            });
        }
    }
}
