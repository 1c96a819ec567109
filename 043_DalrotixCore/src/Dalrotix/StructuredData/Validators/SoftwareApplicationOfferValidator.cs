/*
 * Requires price on a software offer and, through ValidatePrice, requires priceCurrency too unless
 * the price parses as zero.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class SoftwareApplicationOfferValidator : GoogleStructuredDataValidator
    {
        public SoftwareApplicationOfferValidator() : base("SoftwareApplicationOffer")
        {
            // https://developers.google.com/search/docs/data-types/software-app

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "price",
                Constraint = ValidationConstraint.Required,
                Validate = this.ValidatePrice
            });
        }

        /// <summary>
        /// priceCurrency present in any casing ends the check. Otherwise a price whose text parses
        /// as a decimal equal to zero is exempt: "0" or "0.00" passes, while "4.99", "free" or a
        /// null value adds priceCurrency as required.
        /// </summary>
        private void ValidatePrice(StructuredDataObject @object, StructuredDataProperty property)
        {
            var priceCurrencyProperty = @object.Properties.Any(p => p.Name.Equals("priceCurrency", StringComparison.InvariantCultureIgnoreCase));
            if (priceCurrencyProperty)
            {
                return;
            }

            if (property.Value != null)
            {
                decimal propValue = 0;
                if (decimal.TryParse(property.Value.ToString(), out propValue))
                {
                    if (propValue == 0) return;
                }
            }

            this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "priceCurrency");
        }
    }
}
