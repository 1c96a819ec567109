/*
 * Checks LocalBusiness markup. The constructor registers the required address and name plus a set
 * of recommended properties, some tied to schema types or to a priceRange callback. ValidateObject
 * adds checks that depend on the object itself: it clears any error already set on a menu
 * property. For a Restaurant, when the recommendation setting is on, it also recommends
 * servesCuisine and a menu if the object lacks them.
 */
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class LocalBusinessValidator : GoogleStructuredDataValidator
    {
        public LocalBusinessValidator()
            : base("LocalBusiness", "Local Business", true)
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "address",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "name",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "aggregateRating",
                Constraint = ValidationConstraint.Recommended,
                Thing = "AggregateRating",
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "geo",
                Constraint = ValidationConstraint.Recommended,
                Thing = "GeoCoordinates",
            });

            // This rule's Name holds two property names joined by a pipe rather than a single
            // name.
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "openingHoursSpecification|openingHours",
                Constraint = ValidationConstraint.Recommended,
                Thing = "OpeningHoursSpecification"
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "review",
                Constraint = ValidationConstraint.Recommended,
                Thing = "Review",
            });

            // priceRange is the only rule here with a callback, PriceRange.
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "priceRange",
                Constraint = ValidationConstraint.Recommended,
                Validate = PriceRange,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "telephone",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "url",
                Constraint = ValidationConstraint.Recommended,
            });
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // menu is looked up once and reused by the hasMenu check further down.
            var menu = @object.Properties.FirstOrDefault(p => p.Name.Equals("menu", System.StringComparison.InvariantCultureIgnoreCase));

            if(menu != null)
            {
                // Any error on menu is cleared on every object this validator sees, restaurant or
                // not, before the restaurant checks run.
                menu.Error = null;
            }

            // Restaurants are also checked for servesCuisine, on this object only.
            if (@object.SchemaType == "Restaurant" || @object.TypeSubTypes.Contains("Restaurant"))
            {
                // The servesCuisine and hasMenu recommendations are made only when this setting is on.
                if (Settings.CollectGoogleRecommnedations)
                {
                    // The restaurant checks apply when SchemaType is Restaurant or when
                    // TypeSubTypes contains it. servesCuisine is matched ignoring case and, when
                    // absent, is added to this object as recommended.
                    var servesCuisine = @object.Properties.FirstOrDefault(p => p.Name.Equals("servesCuisine", System.StringComparison.InvariantCultureIgnoreCase));

                    if (servesCuisine == null)
                    {
                        AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "servesCuisine");
                    }

                    var hasMenu = @object.Properties.FirstOrDefault(p => p.Name.Equals("hasMenu", System.StringComparison.InvariantCultureIgnoreCase));

                    // Either menu or hasMenu satisfies this recommendation. A restaurant with only
                    // menu gets no hasMenu entry, and its menu error has already been cleared
                    // above; one with neither gets hasMenu recommended.
                    if (menu == null && hasMenu == null)
                    {
                        AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "hasMenu");
                    }
                }
            }
        }
    }
}
