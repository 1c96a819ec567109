/*
 * Defines the rule set shared by SoftwareApplication and, through the string constructor, by
 * subclasses that reuse it under another schema type name. Registered rules require name and
 * offers, with offers checked as a SoftwareApplicationOffer, and recommend applicationCategory and
 * operatingSystem. ValidateApplicationCategory restricts the category to a fixed set of names.
 * ValidateObject then demands review or aggregateRating, and when both are absent it adds each of
 * them as required.
 */
namespace Dalrotix.StructuredData.Validators
{
    using System;
    using System.Linq;

    using Dalrotix.Core.StructuredData;

    internal class SoftwareApplicationValidator : GoogleStructuredDataValidator
    {
        /// <summary>
        /// Chains to the named constructor so both entry points register the same properties.
        /// </summary>
        public SoftwareApplicationValidator() : this("SoftwareApplication")
        {
        }

        /// <summary>
        /// The name is the schema type being validated; the label and true flag go unchanged to the
        /// base.
        /// </summary>
        public SoftwareApplicationValidator(string name) : base(name, "Software App", true)
        {
            // https://developers.google.com/search/docs/data-types/software-app                        

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "name",
                Constraint = ValidationConstraint.Required
            });

            // Offers are validated as SoftwareApplicationOffer, which is where the price and
            // priceCurrency rules live.
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "offers",
                Constraint = ValidationConstraint.Required,
                Thing = "SoftwareApplicationOffer"
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "applicationCategory",
                Constraint = ValidationConstraint.Recommended,
                Validate = ValidateApplicationCategory
            });

            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "operatingSystem",
                Constraint = ValidationConstraint.Recommended
            });
        }

        /// <summary>
        /// A null value is left alone; otherwise the value text is reduced by CleanTypeName before
        /// matching.
        /// </summary>
        private void ValidateApplicationCategory(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Value != null)
            {
                // Matching is exact and case-sensitive on the cleaned name; any result outside
                // these cases gets IncorrectCategory.
                switch (Core.StructuredData.StructuredDataObject.CleanTypeName(property.Value.ToString()))
                {
                    case "GameApplication":
                    case "SocialNetworkingApplication":
                    case "TravelApplication":
                    case "ShoppingApplication":
                    case "SportsApplication":
                    case "LifestyleApplication":
                    case "BusinessApplication":
                    case "DesignApplication":
                    case "DeveloperApplication":
                    case "DriverApplication":
                    case "EducationalApplication":
                    case "HealthApplication":
                    case "FinanceApplication":
                    case "SecurityApplication":
                    case "BrowserApplication":
                    case "CommunicationApplication":
                    case "DesktopEnhancementApplication":
                    case "EntertainmentApplication":
                    case "MultimediaApplication":
                    case "HomeApplication":
                    case "UtilitiesApplication":
                    case "ReferenceApplication":
                        break;
                    default:
                        property.Error = ErrorType.IncorrectCategory;
                        break;
                }
            }
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // review and aggregateRating are looked up ignoring case; either one alone satisfies
            // the rule.
            var anyReview = @object.Properties.FirstOrDefault(p => p.Name.Equals("review", StringComparison.InvariantCultureIgnoreCase));
            if (anyReview == null)
            {
                var anyAggregateRating = @object.Properties.FirstOrDefault(p => p.Name.Equals("aggregateRating", StringComparison.InvariantCultureIgnoreCase));
                if (anyAggregateRating == null)
                {
                    // Example: an app with neither property gets both added as required missing
                    // properties, although only one of them is needed.
                    this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "aggregateRating");
                    this.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "review");
                }
            }
        }
    }
}
