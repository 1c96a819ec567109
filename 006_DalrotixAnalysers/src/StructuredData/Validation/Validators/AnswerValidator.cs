/*
 * Picks an Answer's extra properties from where it sits. Under a parent with eduQuestionType, an
 * acceptedAnswer only gets text recommended. Otherwise suggestedAnswer and acceptedAnswer each get
 * their own extras, and every answer on this path also gets position and comment recommended.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class AnswerValidator : GoogleStructuredDataValidator
{
    public AnswerValidator() : base("Answer", null, false) { }

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject,
        bool isAmp, StructuredDataProperty? property)
    {
        if (parentObject?.FindProperty("eduQuestionType", StringComparison.OrdinalIgnoreCase) is not null)
        {
            // The early return means this quiz-style answer is not given position or comment.
            if (!string.IsNullOrEmpty(property?.Name) && property!.Name.Equals("acceptedAnswer", StringComparison.Ordinal))
            {
                AddRecommendedValidatorProperty("text");
                return;
            }
        }

        // These matches are ordinal. A null or unnamed property matches neither branch and only
        // gets position and comment.
        if (property?.Name?.Equals("suggestedAnswer") ?? false)
        {
            AddRequiredValidatorProperty("text");
            AddRecommendedValidatorProperty("encodingFormat");
        }
        else if (property?.Name?.Equals("acceptedAnswer") ?? false)
        {
            AddRecommendedValidatorProperty("answerExplanation");
        }

        AddRecommendedValidatorProperty("position");
        AddRecommendedValidatorProperty("comment");
    }
}
