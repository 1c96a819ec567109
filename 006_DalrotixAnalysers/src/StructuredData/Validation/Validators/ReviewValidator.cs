/*
 * Validates a Review snippet: author and reviewRating are required and each has a callback. The
 * rating's ratingValue, bestRating and worstRating are checked only when the rating is a full
 * object rather than an @id reference. ValidateObject splits on whether the review has a parent: a
 * top-level review must state what it reviews, while a nested review needs a name on itself or on
 * its parent. PostObjectValidation then drops the required reviewRating entry for nested reviews
 * that carry positive or negative notes.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class ReviewValidator : GoogleStructuredDataValidator
{
    public ReviewValidator()
        : base(TypeRules, "Review", "Review Snippet", isGoogleFeature: true)
    {
    }

    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "author",
            Constraint = ValidationConstraint.Required,
            Validate = ValidateAuthor
        },
        new()
        {
            Name = "reviewRating",
            Constraint = ValidationConstraint.Required,
            Thing = "Rating|AggregatedRating",
            Validate = ValidateReviewRating
        },
        new()
        {
            Name = "datePublished",
            Constraint = ValidationConstraint.Recommended
        }
    ];

    private static readonly ValidatorProperty[] ReviewRatingRules =
    [
        Required("ratingValue"),
        Recommended("bestRating"),
        Recommended("worstRating")
    ];

    private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
        new Dictionary<string, ValidatorProperty[]>
        {
            ["reviewRating"] = ReviewRatingRules
        };

    private static bool IsReference(StructuredDataObject? entity)
    {
        return entity is { Properties.Count: 1 } && entity.HasProperty("@id", StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateReviewRating(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        // Applies the same reference test as IsReference, written inline: a null value or a lone
        // @id object skips the nested rating rules.
        if (property.Object == null ||
            property.Object is { Properties.Count: 1 } && property.Object.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
            return;

        validator.AddMissingNestedRules(property.Object, ReviewRatingRules);
    }

    /// <summary>
    /// Types accepted for itemReviewed. Matching is case-sensitive and succeeds when any one of the
    /// object's type and subtype names appears in this list.
    /// </summary>
    private static readonly string[] _itemReviewedTypes = [
        "Book",
        "Course",
        "CreativeWorkSeason",
        "CreativeWorkSeries",
        "Episode",
        "Event",
        "Game",
        "HowTo",
        "LocalBusiness",
        "MediaObject",
        "Movie",
        "MusicPlaylist",
        "MusicRecording",
        "Organization",
        "Product",
        "Recipe",
        "SoftwareApplication"
    ];
    
    private static readonly ValidatorProperty ItemReviewedRule = Required("itemReviewed", validate: ValidateItemReviewed);

    private static readonly ValidatorProperty[] ItemReviewedRules = [Required("name")];

    private static void ValidateItemReviewed(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        // Plain values, objects without type information and @id references pass unchecked.
        // Otherwise, an itemReviewed whose types and subtypes include none of the listed names
        // gets InvalidReviewType on the itemReviewed property.
        if (property.Object?.TypeSubTypes == null)
            return;

        if (IsReference(property.Object))
            return;

        if (!property.Object.TypeSubTypes.Exists(entityTypeSubType => _itemReviewedTypes.Contains(entityTypeSubType)))
        {
            property.Error = ErrorType.InvalidReviewType;
        }
    }

    private static void ValidateAuthor(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        // A non-object author, such as a plain string, is left alone. An author object without a
        // name gets name required on that object.
        if (property.Object == null)
            return;

        if (!property.Object.HasProperty("name", StringComparison.OrdinalIgnoreCase))
        {
            validator.AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Required, "name");
        }
    }

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp, StructuredDataProperty? property)
    {
        // The itemReviewed rule is added at validation time and only for a top-level review, so
        // nested reviews are never asked for itemReviewed.
        if (parentObject == null)
        {
            AddValidatorProperty(ItemReviewedRule);
            
            //This parent object check handles the case where there is one review and one itemReviewed rather than two.
            var itemReviewed = @object.FindProperty("itemReviewed", StringComparison.Ordinal);
            var itemReviewedObj = itemReviewed?.Object;

            if (itemReviewedObj != null)
            {
                if (!IsReference(itemReviewedObj))
                    AddMissingNestedRules(itemReviewedObj, ItemReviewedRules);
            }
        }
        else if (!@object.HasProperty("name", StringComparison.OrdinalIgnoreCase) &&
                !parentObject.HasProperty("name", StringComparison.OrdinalIgnoreCase))
        {
            // A nested review passes when either it or its parent has a name. Only when both lack
            // one is name required on the review.
            AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "name");
        }
    }

    protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp)
    {
        // Only nested reviews with positiveNotes or negativeNotes qualify. The missing
        // reviewRating entry is removed only when its error is RequiredProperty, so other errors
        // stay in place.
        if (parentObject != null && (@object.HasProperty("positiveNotes", StringComparison.OrdinalIgnoreCase) || @object.HasProperty("negativeNotes", StringComparison.OrdinalIgnoreCase)))
        {
            var reviewRatingRequired = @object.MissingPropertiesOrNull?.Find(p => p.Name.Equals("reviewRating", StringComparison.Ordinal))!;

            if (reviewRatingRequired != null! && reviewRatingRequired.Error == ErrorType.RequiredProperty)
            {
                @object.MissingPropertiesOrNull!.Remove(reviewRatingRequired);
            }
        }
    }
}
