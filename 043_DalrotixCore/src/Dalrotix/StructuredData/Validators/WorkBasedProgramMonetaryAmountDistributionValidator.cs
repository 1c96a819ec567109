/*
 * Requires duration, currency and median on WorkBasedProgramMonetaryAmountDistribution entities.
 * All three are plain required rules, with no expected type or custom validator attached.
 */
namespace Dalrotix.StructuredData.Validators
{
    using Dalrotix.Core.StructuredData;

    internal class WorkBasedProgramMonetaryAmountDistributionValidator : GoogleStructuredDataValidator
    {
        /// <summary>
        /// The constructor is the only place rules are set, since this class has no ValidateObject
        /// override.
        /// </summary>
        public WorkBasedProgramMonetaryAmountDistributionValidator() : base("WorkBasedProgramMonetaryAmountDistribution")
        {
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "duration",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "currency",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "median",
                Constraint = ValidationConstraint.Required
            });
        }
    }
}
