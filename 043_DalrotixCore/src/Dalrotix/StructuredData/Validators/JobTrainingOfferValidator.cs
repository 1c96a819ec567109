/*
 * Checks JobTrainingOffer markup. The single registered rule requires priceSpecification and hands
 * it to ValidatePriceSpecification, which checks the nested price and priceCurrency.
 * ValidateObject recommends category when it is absent. Missing properties are reported by adding
 * them through AddRecommendedOrRequiredProperty to the object that lacks them.
 */
using System.Linq;


namespace Dalrotix.StructuredData.Validators
{
    internal class JobTrainingOfferValidator : GoogleStructuredDataValidator
    {
        public JobTrainingOfferValidator() : base("JobTrainingOffer", "Job Training")
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "priceSpecification",
                Constraint = ValidationConstraint.Required,
                Validate = ValidatePriceSpecification,
            });
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            if(@object.Properties.FirstOrDefault(p => p.Name.Equals("category", System.StringComparison.InvariantCultureIgnoreCase)) == null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "category");
            }
        }

        private void ValidatePriceSpecification(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Object == null) return;

            // price is matched by exact, case-sensitive name, unlike priceCurrency below, so a key
            // spelled Price counts as missing.
            var price = property.Object.Properties.FirstOrDefault(p => p.Name == "price");
            
            if (price == null)
            {
                // The missing price is added to the nested priceSpecification object, not to the
                // offer itself.
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "price");
            }
            else
            {
                // Decimal.TryParse uses the invariant culture, so "10.50" parses whatever the
                // server's decimal separator is.
                if(price.Value != null && !System.Decimal.TryParse(price.Value.ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out _))
                {
                    // NumberStyles.Number allows a sign, a decimal point and thousands separators
                    // but no currency symbol. So 10.50 passes, while $10 or free is flagged
                    // InvalidPrice.
                    price.Error = ErrorType.InvalidPrice;
                }
            }

            if(property.Object.Properties.All(p => !p.Name.Equals("priceCurrency", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "priceCurrency");
            }
        }
    }
}
