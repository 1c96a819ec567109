
/*
 * Checks a BreadcrumbList after its properties are validated. It counts the itemListElement
 * entries and verifies that their position values start at 1 and run consecutively. It also hands
 * each entry's item to CheckWebUrl and drops the required-item error from the last entry. The rule
 * table requires itemListElement and names ListItemWithItem for it.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class BreadcrumbListValidator : GoogleStructuredDataValidator
{
    public BreadcrumbListValidator() : base(TypeRules, "BreadcrumbList", "Breadcrumb", true)
    {
    }

    protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject? parentObject,
        bool isAmp)
    {
        // The name match is case-insensitive. Entries keep document order, which the position and
        // last-item checks rely on.
        var itemListElements = @object.Properties
            .Where(p => p.Name.Equals("itemListElement", StringComparison.OrdinalIgnoreCase)).ToArray();

        //itemListElement should have at least 2 items
        switch (itemListElements.Length)
        {
            // Only exactly one entry is flagged here. Zero entries fall through and skip the
            // position checks.
            case 1: 
                @object.AddTypeError(ErrorType.BreadcrumbNeedsTwoListItems);
                break;
        }

        //the position property starts at 1 for each itemListElement 
        if (itemListElements.Length > 0)
        {
            var itemListElement = itemListElements[0]; //First item should have a position of 1
            bool skipTest = false;
            if (itemListElement.Object != null)
            {
                var positionProperty =
                    itemListElement.Object.FindProperty("position", StringComparison.OrdinalIgnoreCase);
                if (positionProperty != null && positionProperty.Value != null)
                {
                    // A value that fails to parse, such as "first" or "1.0", leaves 0 and so
                    // counts as a bad start, like 0 or 2.
                    int.TryParse(positionProperty.Value.ToString(), out var firstItemPositionValue);
                    // Negative numbers pass this test and are left to the consecutive check.
                    if (firstItemPositionValue == 0 || firstItemPositionValue > 1)
                    {
                        positionProperty.Error = ErrorType.FirstPostionMustBeOne;
                        // Once the start is wrong, the sequence check is skipped, so the
                        // consecutive error is not added on top.
                        skipTest = true;
                    }
                }
            }

            if (!skipTest)
            {
                var positionValues = new List<int>();
                foreach (var item in itemListElements)
                {
                    // Entries without an object or without a position are skipped, so 1, (none), 2
                    // still passes.
                    if (item?.Object?.Properties is not null)
                    {
                        var positionProperty =
                            item.Object.FindProperty("position", StringComparison.OrdinalIgnoreCase);
                        if (positionProperty != null && positionProperty.Value != null)
                        {
                            // An unparseable position is recorded as 0, which breaks the 1..n
                            // sequence.
                            int.TryParse(positionProperty.Value.ToString(), out var positionValue);
                            positionValues.Add(positionValue);
                        }
                    }
                }

                //Make sure the the positions are consequitve
                if (positionValues.Count > 0)
                {
                    var position = positionValues.ToArray();
                    // Positions are compared in document order with 1..n, where n is the number
                    // collected. For example, 1,2,4 against 1,2,3 fails, and so does 2,1.
                    if (!position.SequenceEqual(Enumerable.Range(1, position.Count())))
                    {
                        @object.AddTypeError(ErrorType.ItemListElementPostionNotConsecutive);
                    }
                }
            }
        }

        foreach (var item in itemListElements)
        {
            var itemProperty = item.Object?.FindProperty("item", StringComparison.Ordinal);
            // itemProperty is null when an entry has no object or no item.
            CheckWebUrl(itemProperty);
        }

        if (itemListElements.Length == 0) return;

        var lastItemListElement = itemListElements[^1];
        // Nothing changes when the last entry has no object or already has an item.
        if (lastItemListElement.Object is null
            || lastItemListElement.Object.HasProperty("item", StringComparison.OrdinalIgnoreCase)) return;

        //Itemlist does not need the item proeprty if it's the last listitem 
        var itemProp = lastItemListElement.Object.MissingPropertiesOrNull?.Find(p =>
            p.Name.Equals("item", StringComparison.OrdinalIgnoreCase));
        if (itemProp is not null)
        {
            // Only the required-property entry is removed; any other error on item stays.
            if (itemProp.Error == ErrorType.RequiredProperty)
            {
                lastItemListElement.Object.MissingPropertiesOrNull!.Remove(itemProp);
            }
        }
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new() { Name = "itemListElement", Constraint = ValidationConstraint.Required, Thing = "ListItemWithItem" }
    ];
}
