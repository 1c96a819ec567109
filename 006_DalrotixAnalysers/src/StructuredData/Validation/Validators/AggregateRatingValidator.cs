
/*
 * Validates AggregateRating on top of RatingValidator with its own rule table. A rating with no
 * parent becomes a Review Snippet Google feature. For Google features, the itemReviewed callback
 * flags a plain-text itemReviewed and asks an inline one without @id for a name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class AggregateRatingValidator : RatingValidator
{
    public AggregateRatingValidator() : base(TypeRules, "AggregateRating") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("itemReviewed", null, ValidateItemReviewedName),
        Required("ratingCount|reviewCount"),
        Required("ratingValue"),
        Recommended("bestRating"),
        Recommended("worstRating")
    ];

    private static readonly ValidatorProperty[] ItemReviewedRules = [ Required("name") ];

    private static void ValidateItemReviewedName(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty? property)
    {
        // Ratings that are not Google features are left alone by this callback.
        if (!@object.IsGoogleFeature) return;

        // A string such as itemReviewed: "Product X" has a value but no nested object; ??= keeps
        // any error already set.
        if (property is { Object: null, Value: not null })
        {
            property.Error ??= ErrorType.BreaksGoogleGuidelines;
        }

        // A plain value (null Object) or a reference carrying @id stops here; only an inline
        // object gets the name rule.
        if (property.Object?.HasProperty("@id") ?? true) return;

        validator.AddMissingNestedRules(property.Object, ItemReviewedRules);
    }

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject,
        bool isAmp, StructuredDataProperty? property)
    {
        // A rating nested in, say, a Product has a parent and keeps its flags unchanged.
        if (parentObject is null && !@object.IsGoogleFeature)
        {
            @object.GoogleSearchFeature = "Review Snippet";
            @object.IsGoogleFeature = true;
        }
    }
}
