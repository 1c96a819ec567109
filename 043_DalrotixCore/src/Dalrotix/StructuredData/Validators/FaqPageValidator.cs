/*
 * Registers one rule for FAQPage markup: mainEntity is required and its nested type is given as
 * FaqQuestion.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class FaqPageValidator : GoogleStructuredDataValidator
    {
        public FaqPageValidator()
            : base("FAQPage", true)
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "mainEntity",
                Constraint = ValidationConstraint.Required,
                Thing = "FaqQuestion",
            });
        }
    }
}
