/*
 * Registers property rules for a Question object at validation time and picks the set by its
 * parent. Inside a Quiz, matched as SchemaType exactly "Quiz" and case-sensitive, only
 * acceptedAnswer, eduQuestionType and text are required. Under any other parent, or with no
 * parent, suggestedAnswer and learningResourceType are also required and six educational fields
 * are recommended. No type rules are passed to the base constructor, so ValidateObject is the only
 * place these rules come from.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class QuestionValidator : GoogleStructuredDataValidator
{
    public QuestionValidator()
        : base("Question")
    {
    }

    protected override void ValidateObject(
        StructuredDataObject @object,
        StructuredDataObject? parentObject,
        bool isAmp,
        StructuredDataProperty? property)
    {
        // A null parent, or a parent with no SchemaType, falls through to the else branch, so a
        // top-level Question gets the fuller rule set.
        if (parentObject != null && 
            parentObject.SchemaType != null &&
            parentObject.SchemaType.Equals("Quiz", StringComparison.Ordinal))
        {
            AddValidatorProperty(new ValidatorProperty
            {
                Name = "acceptedAnswer",
                Constraint = ValidationConstraint.Required,
                Thing = "Answer"
            });

            AddRequiredValidatorProperty("eduQuestionType");
            AddRequiredValidatorProperty("text");
        }
        else
        {
            AddValidatorProperty(new ValidatorProperty
            {
                Name = "acceptedAnswer",
                Constraint = ValidationConstraint.Required,
                Thing = "Answer"
            });
            AddValidatorProperty(new ValidatorProperty
            {
                Name = "suggestedAnswer",
                Constraint = ValidationConstraint.Required,
                Thing = "Answer"
            });
            AddRequiredValidatorProperty("eduQuestionType");
            AddRequiredValidatorProperty("learningResourceType");
            AddRequiredValidatorProperty("text");
            AddRecommendedValidatorProperty("educationalLevel");
            AddRecommendedValidatorProperty("name");
            AddRecommendedValidatorProperty("comment");
            AddRecommendedValidatorProperty("typicalAgeRange");
            AddRecommendedValidatorProperty("educationalAlignment");
            AddRecommendedValidatorProperty("assesses");
        }
    }
}
