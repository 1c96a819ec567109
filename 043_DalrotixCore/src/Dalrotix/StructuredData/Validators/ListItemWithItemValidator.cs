/*
 * Checks a list item that carries an item, after its properties have been validated.
 * PostObjectValidation decides which of item, position and name to report as required, looking for
 * name first on the list item and then on the nested item object. ValidateProperty clears an
 * absolute-URL error when item is a string starting with http. Both work on the object's property
 * list directly, removing or adding entries.
 */
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class ListItemWithItemValidator : GoogleStructuredDataValidator
    {
        public ListItemWithItemValidator() : base("ListItemWithItem")
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "item",
                Constraint = ValidationConstraint.Required,
                Validate = ValidateItem,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "position",
                Constraint = ValidationConstraint.Required,
            });
        }

        private void ValidateItem(StructuredDataObject @object, StructuredDataProperty property)
        {
        }

        protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp)
        {
            var item = @object.Properties.FirstOrDefault(p => p.Name == "item");
            var hasItemName = @object.Properties.Any(p => p.Name.Equals("name", System.StringComparison.OrdinalIgnoreCase));
            
            // A name on the list item itself is enough; the nested item object is searched only
            // when it is absent.
            if(!hasItemName)
            {
                if (item?.Object != null)
                {
                    hasItemName = item.Object.Properties.Any(p => p.Name.Equals("name", System.StringComparison.OrdinalIgnoreCase));
                }
            }

            var hasItemPosition = @object.Properties.Any(p => p.Name == "position");

            // With no item at all, item is required only when both position and name are absent,
            // and the method returns early. For example, a list item carrying just position 1 gets
            // no errors here.
            if (item == null)
            {
                if(!hasItemPosition && !hasItemName)
                {
                    AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "item");
                }
                return;
            }
            else
            {
                //https://developers.google.com/search/docs/advanced/structured-data/course-info#course-schema.org-markup
                if(item != null)
                {
                    // An item that failed as missing or required is removed so it is not reported
                    // twice, and is added again as required.
                    if (item.Error.HasValue)
                    {
                        // Errors other than these two leave item in place.
                        if (item.Error.Value == ErrorType.RequiredProperty || item.Error == ErrorType.FieldMissingValue)
                        {
                            @object.Properties.Remove(item);
                            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "item");
                        }
                    }
                }
            }

            if(!hasItemPosition)
            {
                // The no-item path has already returned, so this position requirement applies only
                // to list items that have an item.
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "position");
            }

            if(!hasItemName)
            {
                if (item?.Object != null && item.Object.Properties != null && item.Object.Properties.Count > 0)
                {
                    // A nested item carrying @id is accepted without a name. For example, an item
                    // holding only @id, with position 2 and no name, returns here, so name is not
                    // required.
                    if (item.Object.Properties.FirstOrDefault(p => p.Name.Equals("@id", System.StringComparison.InvariantCultureIgnoreCase)) is { })
                    {
                        return;
                    }
                }

                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "name");
            }
        }

        protected override void ValidateProperty(StructuredDataObject @object, StructuredDataObject parentObject, StructuredDataProperty property)
        {
            // Only an item given as a plain value, not a nested object, is touched. A string such
            // as /page keeps its UrlShouldBeAbsolute error, while one starting with http has it
            // cleared.
            if (property.Name == "item" && property.Object is null && property.Value != null)
            {
                if (property.Error == ErrorType.UrlShouldBeAbsolute && property.Value is string)
                {
                    if (property.Value.ToString().StartsWith("http"))
                    {
                        property.Error = null;
                    }
                }
            }
        }

    }
}
