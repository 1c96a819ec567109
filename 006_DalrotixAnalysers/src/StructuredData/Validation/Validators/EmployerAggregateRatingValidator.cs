/*
 * Validates EmployerAggregateRating as a Google feature. It requires an Organization as
 * itemReviewed, a count and a ratingValue whose text must be a number, fraction or percentage.
 */
using System.Text.RegularExpressions;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class EmployerAggregateRatingValidator : GoogleStructuredDataValidator
{
    private static readonly Regex NumberFractionOrPercentage =
        new(@"^\d+(\.\d+)?(\s*%|\s*/\s*\d+(\.\d+)?)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public EmployerAggregateRatingValidator() : base(TypeRules, "EmployerAggregateRating", "Employer Aggregate Rating", true) { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("itemReviewed", "Organization"),
        Required("ratingCount|reviewCount"),
        Required("ratingValue", validate: ValidateRatingValue),
        Recommended("bestRating"),
        Recommended("worstRating")
    ];

    private static void ValidateRatingValue(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty? property)
    {
        // Only a plain string value with no error yet is checked; numeric values and nested
        // objects pass through.
        if (property is not { Object: null, Value: string value, Error: null }) return;

        // Unitless values must be numbers.
        // Fraction values must be in the format "NUMBER/NUMBER".
        // Percentages must be in the format "NUMBER%".
        if (NumberFractionOrPercentage.IsMatch(value.Trim())) return;

        // After trimming, "4.5", "80 %" and "4 / 5" match, while "4.5 stars", ".5" and "-1" get
        // this error.
        property.Error = ErrorType.InvalidRatingValue;
    }
}
