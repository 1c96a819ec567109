/*
 * Validates Offer objects against the required price, priceCurrency and availability and the
 * recommended priceValidUntil and url. ValidateObject clears those rules when the offer is reached
 * through a property other than "offers". It asks a top-level offer for itemOffered.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class OfferValidator : GoogleStructuredDataValidator
{
    public OfferValidator() : base(TypeRules, "Offer", default, false)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "price",
            Constraint = ValidationConstraint.Required
        },
        new()
        {
            Name = "priceCurrency",
            Constraint = ValidationConstraint.Required
        },
        new()
        {
            Name = "availability",
            Constraint = ValidationConstraint.Required
        },
        new()
        {
            Name = "priceValidUntil",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "url",
            Constraint = ValidationConstraint.Recommended
        }
    ];
    
    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp,
        StructuredDataProperty? property)
    {
        // The test yields false only when there is a property and its name differs. A null
        // property leaves the rules in place, and so does "offers" in any casing.
        if (property?.Name.Equals("offers", StringComparison.OrdinalIgnoreCase) is false)
        {
            ClearRules();
        }
        
        // Only a top-level offer, one with no parent object, is asked to name the item it offers.
        if (parentObject is null)
        {
            AddValidatorProperty(new()
            {
                Name = "itemOffered",
                Constraint = ValidationConstraint.Recommended
            });
        }
    }
}
