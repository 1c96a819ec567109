/*
 * Rating validator. The parameterless constructor requires ratingValue, the name-only constructor
 * passes no rules, and the protected one lets subclasses supply their own rules.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class RatingValidator : GoogleStructuredDataValidator
{
    public RatingValidator()
        : base(TypeRules, "Rating")
    {
    }

    public RatingValidator(string name)
        : base(name)
    {
    }

    protected RatingValidator(ValidatorProperty[] typeRules, string name)
        : base(typeRules, name)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("ratingValue")
    ];
}
