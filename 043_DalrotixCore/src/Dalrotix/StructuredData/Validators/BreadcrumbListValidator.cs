/*
 * Checks a breadcrumb list's item positions, which must start at 1 and run 1, 2, 3 without gaps,
 * and lets the last crumb leave out its item. The constructor ties the required itemListElement
 * entries to the ListItemWithItem thing. PostObjectValidation then changes the missing-property
 * records already on the nested objects.
 */
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class BreadcrumbListValidator : GoogleStructuredDataValidator
    {
        public BreadcrumbListValidator()
            : base("BreadcrumbList", "Breadcrumb", true)
        {
            AddValidatorProperty(new ValidatorProperty { Name = "itemListElement", Constraint = ValidationConstraint.Required, Thing = "ListItemWithItem" });
        }

        protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp)
        {

            var itemListElements =
                @object.Properties.Where(p => p.Name.Equals("itemListElement", System.StringComparison.InvariantCultureIgnoreCase));
            int itemListElementCount = (itemListElements).Count();
            if (itemListElementCount > 0)
            { 
                bool positionError = false;
                var itemListElement = itemListElements.FirstOrDefault();
                if (itemListElement?.Object != null)
                {
                    var positionProperty =
                        itemListElement.Object.Properties.FirstOrDefault(p =>
                            p.Name.Equals("position", System.StringComparison.InvariantCultureIgnoreCase));
                    if (positionProperty != null && positionProperty.Value != null)
                    {
                        // A value that does not parse leaves position at 0, so it is flagged like
                        // an explicit 0. A first position of 2 or more is flagged too, and in both
                        // cases the sequence check below is skipped.
                        int.TryParse(positionProperty.Value.ToString(), out int position);
                        if (position == 0 || position > 1)
                        {

                            positionProperty.Error = ErrorType.FirstPostionMustBeOne;
                            positionError = true;
                        }
                    }
                }

                if (!positionError)
                {
                    List<int> positions = new List<int>();
                    foreach (var element in itemListElements)
                    {
                        var positionProperty =
                            element.Object?.Properties.FirstOrDefault(p =>
                                p.Name.Equals("position", System.StringComparison.InvariantCultureIgnoreCase));
                        if (positionProperty != null && positionProperty.Value != null)
                        {
                            // Elements with no position value add nothing here, so the list can be
                            // shorter than the element count.
                            int.TryParse(positionProperty.Value.ToString(), out int position);
                            positions.Add(position);
                        }
                    }

                    if (positions.Count > 0)
                    {
                        var sequence = positions.ToArray();
                        // Positions are compared in document order against 1..n, where n counts
                        // only the collected positions. For example, 1, 2, 4 is compared with 1,
                        // 2, 3 and fails, and 2, 1 also fails even though both numbers are
                        // present.
                        if (!sequence.SequenceEqual(Enumerable.Range(1, sequence.Count())))
                        {
                            @object.AddTypeError(ErrorType.ItemListElementPostionNotConsecutive);
                        }
                    }
                }
            }

            // A single-element list keeps its item requirement untouched.
            if (itemListElementCount == 1)
            {
                return;
            }

            bool itemPresent1 = @object.Properties.Count(p => p.Name.Equals("item", System.StringComparison.InvariantCultureIgnoreCase)) > 1;
            if (itemPresent1)
            {
                return;
            }

            // Only the last property in the object's list is looked at. If its nested object was
            // marked as missing a required item, that record is removed so the last crumb may omit
            // item.
            var lastListItem = @object.Properties.LastOrDefault();
            var itemPresent = lastListItem?.Object?.MissingProperties.FirstOrDefault(p =>
                p.Name.Equals("item", System.StringComparison.InvariantCultureIgnoreCase));

            if (itemPresent?.Error == ErrorType.RequiredProperty)
            {
                lastListItem.Object.MissingProperties.Remove(itemPresent);
            }
            
        }
    }
}
