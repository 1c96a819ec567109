/*
 * Requires a name on State entities; no other property or custom check is registered.
 */
namespace Dalrotix.StructuredData.Validators
{
    using Dalrotix.Core.StructuredData;
    internal class StateValidator : GoogleStructuredDataValidator
    {
        public StateValidator() : base("State")
        {
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "name",
                Constraint = ValidationConstraint.Required
            });
        }
    }
}
