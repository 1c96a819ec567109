/*
 * Registers interactionType and userInteractionCount as the two required properties of an
 * InteractionCounter, each a plain value with no nested type, callback or object-level check.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class InteractionCounterValidator : GoogleStructuredDataValidator
    {
        public InteractionCounterValidator() : base("InteractionCounter")
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "interactionType",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "userInteractionCount",
                Constraint = ValidationConstraint.Required,
            });
        }
    }
}
