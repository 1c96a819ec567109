/*
 * Registers endDate, isLiveBroadcast and startDate as required properties of a BroadcastEvent,
 * leaving all checking to the base validator with no per-object logic.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class BroadcastEventValidator : GoogleStructuredDataValidator
    {
        public BroadcastEventValidator() 
            : base("BroadcastEvent")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "endDate", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "isLiveBroadcast", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "startDate", Constraint = ValidationConstraint.Required });
        }
    }
}
