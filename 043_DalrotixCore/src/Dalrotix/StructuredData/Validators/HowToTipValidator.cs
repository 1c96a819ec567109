/*
 * Registers a required text property; the name-taking constructor lets HowToDirectionValidator
 * reuse the same rule under its own type name.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class HowToTipValidator : GoogleStructuredDataValidator
    {
        public HowToTipValidator() : this("HowToTip") { }
           
        public HowToTipValidator(string name) : base(name)
        {
            AddValidatorProperty(new ValidatorProperty()
            {
                Name = "text",
                Constraint = ValidationConstraint.Required,
            });
        }
    }
}
