/*
 * Registers the two required properties of a FaqQuestion: acceptedAnswer, whose nested type is
 * given as FaqAnswer, and name, a plain required value with no type or callback.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class FaqQuestionValidator : GoogleStructuredDataValidator
    {
        public FaqQuestionValidator() : base("FaqQuestion")
        {
            AddValidatorProperty(new ValidatorProperty()
            {
                Name = "acceptedAnswer",
                Constraint = ValidationConstraint.Required,
                Thing = "FaqAnswer",
            });

            AddValidatorProperty(new ValidatorProperty()
            {
                Name = "name",
                Constraint = ValidationConstraint.Required,
            });
        }
    }
}
