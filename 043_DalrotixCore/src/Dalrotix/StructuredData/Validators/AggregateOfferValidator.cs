/*
 * Declares the AggregateOffer rules: lowPrice and priceCurrency are required, while highPrice and
 * offerCount are only recommended. All four are registered once in the constructor and kept by the
 * base class.
 */
using Dalrotix.StructuredData;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class AggregateOfferValidator : GoogleStructuredDataValidator
    {
        public AggregateOfferValidator()
            : base("AggregateOffer")
        {
            this.AddValidatorProperty(new ValidatorProperty()
            {
                Name = "lowPrice",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty()
            {
                Name = "priceCurrency",
                Constraint = ValidationConstraint.Required
            });

            this.AddValidatorProperty(new ValidatorProperty()
            {
                Name = "highPrice",
                Constraint = ValidationConstraint.Recommended
            });

            this.AddValidatorProperty(new ValidatorProperty()
            {
                Name = "offerCount",
                Constraint = ValidationConstraint.Recommended
            });
        }
    }
}
