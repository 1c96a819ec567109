namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class MonetaryAmountValidator : GoogleStructuredDataValidator
{
    public MonetaryAmountValidator() : base(TypeRules, "MonetaryAmount", default, false)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "currency",
            Constraint = ValidationConstraint.Required
        }
    ];

    /// <summary>
    /// Property may be null here; a top-level MonetaryAmount has no owning property and is
    /// validated in full.
    /// </summary>
    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp,
        StructuredDataProperty? property)
    {
        // Not valid within a "shippingRate".
        if (property is not null && property.Name.Equals("shippingRate", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A range is accepted in place of value, so an object with only minValue is reported as
        // missing maxValue rather than value.
        if (@object.FindProperty("value", StringComparison.OrdinalIgnoreCase) is null)
        {
            var minValue = @object.FindProperty("minValue", StringComparison.OrdinalIgnoreCase);
            var maxValue = @object.FindProperty("maxValue", StringComparison.OrdinalIgnoreCase);

            // Either "value", or both "minValue" and "maxValue".
            if (minValue is null && maxValue is null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "value");
            }
            // Either "value", or both "minValue" and "maxValue".
            else if (minValue is null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "minValue");
            }
            // Either "value", or both "minValue" and "maxValue".
            else if (maxValue is null)
            {
                AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "maxValue");
            }
        }
    }
}
