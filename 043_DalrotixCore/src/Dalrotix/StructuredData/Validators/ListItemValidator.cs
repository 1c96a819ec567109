/*
 * Validates ListItem markup: position is required, a list item whose nested item has a carousel
 * type marks its parent as a carousel, and any other list item needs a url.
 */
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class ListItemValidator : GoogleStructuredDataValidator
    {
        public ListItemValidator() : base("ListItem")
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "position",
                Constraint = ValidationConstraint.Required,
            });
        }

        /// <summary>
        /// Item types that turn the parent into a carousel, compared exactly against each of the
        /// item's TypeSubTypes.
        /// </summary>
        private static string[] _itemCarouselTypes = new[] { "Recipe", "Course", "Restaurant", "Movie" };
        
        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            var item = @object.Properties.FirstOrDefault(p => p.Name.Equals("item", System.StringComparison.OrdinalIgnoreCase));

            if(item is { Object: { } } && parentObject != null)
            {
                if(item.Object.TypeSubTypes.Any(entityTypeSubType => _itemCarouselTypes.Contains(entityTypeSubType)))
                {
                    // Example: an item whose types include Recipe sets the parent feature to
                    // "Carousel (" plus the item's SchemaType plus ")", and the early return skips
                    // the url requirement.
                    parentObject.GoogleSearchFeature = $"Carousel ({item.Object.SchemaType})";
                    return;
                }
            }

            // The url search covers the list item itself and its directly nested objects, one
            // level deep; a url in either place leaves url unrequired.
            if (@object.Properties.Any(p => p.Name.Equals("url", System.StringComparison.OrdinalIgnoreCase))) return;

            foreach (var typeProperty in @object.Properties.Where(p => p.Object != null))
            {
                if (typeProperty.Object.Properties.Any(p => p.Name.Equals("url", System.StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
            }

            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "url");
        }
    }
}
