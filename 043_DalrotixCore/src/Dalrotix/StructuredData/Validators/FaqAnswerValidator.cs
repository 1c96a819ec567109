/*
 * Registers a single rule for FaqAnswer objects: the text property is required, with no callback
 * or object-level check.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class FaqAnswerValidator : GoogleStructuredDataValidator
    {
        public FaqAnswerValidator() : base("FaqAnswer")
        {
            AddValidatorProperty(new ValidatorProperty()
            {
                Name = "text",
                Constraint = ValidationConstraint.Required,
            });
        }
    }
}
