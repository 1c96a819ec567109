/*
 * Checks an OfferShippingDetails object for the shipping fields it should carry, alongside the
 * rule list the base class holds. The constructor registers two recommended top-level properties.
 * ValidateObject then looks one level into shippingDestination, shippingRate and deliveryTime.
 * Each gap is reported against the object where it belongs, which can be a nested object rather
 * than the offer itself.
 */
using System;
using System.Linq;
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Validators
{
    class OfferShippingDetailsValidator : GoogleStructuredDataValidator
    {
        public OfferShippingDetailsValidator() :
            base("OfferShippingDetails", parentRequired: false)
        {
            // These two are plain top-level names; the nested shipping fields are checked by hand
            // in ValidateObject because they sit inside child objects.
            AddRecommendedValidatorProperty("doesNotShip");
            AddRecommendedValidatorProperty("shippingSettingsLink");
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Names match case-insensitively and only the first match is examined, so a second
            // shippingDestination is ignored. A destination given as a plain value with no Object
            // counts the same as a missing one and is reported as required.
            var shippingDestination = @object.Properties.FirstOrDefault(p => p.Name.Equals("shippingDestination", StringComparison.InvariantCultureIgnoreCase));
            if (shippingDestination == null || shippingDestination.Object == null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "shippingDestination");
            }
            else
            {
                var addressCountry = shippingDestination.Object.Properties.FirstOrDefault(p => p.Name.Equals("addressCountry", StringComparison.InvariantCultureIgnoreCase));
                if (addressCountry == null)
                {
                    // The missing addressCountry is recorded on the destination object, not on the
                    // offer, so it shows under the nested node.
                    AddRecommendedOrRequiredProperty(shippingDestination.Object, ValidationConstraint.Required, "addressCountry");
                }
            }

            var shippingRate = @object.Properties.FirstOrDefault(p => p.Name.Equals("shippingRate", StringComparison.InvariantCultureIgnoreCase));
            if (shippingRate == null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "shippingRate");
            }
            else if (shippingRate.Object == null)
            {
                // A shippingRate given as a plain value, such as a bare number, has no Object. A
                // placeholder object is built from the offer's UrlHash and the property key, so
                // the MustBeAMonetaryAmount error and the missing currency and value have a node
                // to attach to.
                shippingRate.Object = new StructuredDataObject(@object.UrlHash.Value, property.Key);
                shippingRate.Error = ErrorType.MustBeAMonetaryAmount;
                AddRecommendedOrRequiredProperty(shippingRate.Object, ValidationConstraint.Recommended, "currency");
                AddRecommendedOrRequiredProperty(shippingRate.Object, ValidationConstraint.Recommended, "value");
            }
            else
            {
                // With an Object present, currency and value are checked independently; an empty
                // rate object gets both recorded as recommended on it.
                var shippingRateCurrency = shippingRate.Object.Properties.FirstOrDefault(p => p.Name.Equals("currency", StringComparison.InvariantCultureIgnoreCase));
                if (shippingRateCurrency == null)
                {
                    AddRecommendedOrRequiredProperty(shippingRate.Object, ValidationConstraint.Recommended, "currency");
                }
                var shippingRateValue = shippingRate.Object.Properties.FirstOrDefault(p => p.Name.Equals("value", StringComparison.InvariantCultureIgnoreCase));
                if (shippingRateValue == null)
                {
                    AddRecommendedOrRequiredProperty(shippingRate.Object, ValidationConstraint.Recommended, "value");
                }
            }

            // deliveryTime is the last check, so the early return only skips the four nested time
            // fields, which cannot be looked up without its object.
            var deliveryTime = @object.Properties.FirstOrDefault(p => p.Name.Equals("deliveryTime", StringComparison.InvariantCultureIgnoreCase));
            if (deliveryTime == null || deliveryTime.Object == null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "deliveryTime");
                return;
            }

            // Each time part is checked separately against deliveryTime's object. For example, an
            // object holding only transitTime gets businessDays, handlingTime and cutOffTime
            // recorded as recommended.
            var businessDays = deliveryTime.Object.Properties.FirstOrDefault(p => p.Name.Equals("businessDays", StringComparison.InvariantCultureIgnoreCase));
            if (businessDays == null)
            {
                AddRecommendedOrRequiredProperty(deliveryTime.Object, ValidationConstraint.Recommended, "businessDays");
            }

            var handlingTime = deliveryTime.Object.Properties.FirstOrDefault(p => p.Name.Equals("handlingTime", StringComparison.InvariantCultureIgnoreCase));
            if (handlingTime == null)
            {
                AddRecommendedOrRequiredProperty(deliveryTime.Object, ValidationConstraint.Recommended, "handlingTime");
            }

            var cutOffTime = deliveryTime.Object.Properties.FirstOrDefault(p => p.Name.Equals("cutOffTime", StringComparison.InvariantCultureIgnoreCase));
            if (cutOffTime == null)
            {
                AddRecommendedOrRequiredProperty(deliveryTime.Object, ValidationConstraint.Recommended, "cutOffTime");
            }

            var transitTime = deliveryTime.Object.Properties.FirstOrDefault(p => p.Name.Equals("transitTime", StringComparison.InvariantCultureIgnoreCase));
            if (transitTime == null)
            {
                AddRecommendedOrRequiredProperty(deliveryTime.Object, ValidationConstraint.Recommended, "transitTime");
            }
        }
    }
}
