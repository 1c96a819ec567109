/*
 * Validates Movie markup: image and name are required, while rating, creation date, director and
 * review are recommended.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class MovieValidator : GoogleStructuredDataValidator
{
    public MovieValidator() : base(TypeRules, "Movie", true)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("image"),
        Required("name"),
        Recommended("aggregateRating", "AggregateRating"),
        Recommended("dateCreated"),
        Recommended("director", "Person"),
        Recommended("review", "Review")
    ];
}
