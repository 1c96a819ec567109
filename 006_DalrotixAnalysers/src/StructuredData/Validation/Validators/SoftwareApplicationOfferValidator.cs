/*
 * Recommends priceCurrency on an offer that has a non-zero price but no priceCurrency. An offer
 * with no price, a null price or a zero price is left alone.
 */
using System.Globalization;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class SoftwareApplicationOfferValidator : GoogleStructuredDataValidator
{
    public SoftwareApplicationOfferValidator()
        : base("SoftwareApplicationOffer")
    {
    }

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp, StructuredDataProperty? property)
    {
        var price = @object.FindProperty("price", StringComparison.OrdinalIgnoreCase);

        if (price?.Value == null || IsZero(price.Value) || @object.HasProperty("priceCurrency", StringComparison.OrdinalIgnoreCase))
            return;

        AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "priceCurrency");
    }

    /// <summary>
    /// A decimal is compared directly. Any other value is parsed from its text with the invariant
    /// culture, so "0.00" counts as zero. Text that fails to parse, such as "free", counts as
    /// non-zero and still triggers the recommendation.
    /// </summary>
    private static bool IsZero(object value) => value switch
    {
        decimal dec => dec == 0,
        _ => decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var dec) && dec == 0
    };
}
