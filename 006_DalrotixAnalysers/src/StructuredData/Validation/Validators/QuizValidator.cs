/*
 * Validates a Quiz as an education Q&A feature: hasPart must hold a Question, while about and
 * educationalAlignment are recommended. Each of these three properties has a callback that applies
 * the matching nested rule array to the child, but only when the value is an object. The same
 * arrays are also exposed through NestedRules, keyed by property name. The hasPart callback does
 * more than add missing fields: it also scans the question's own properties for repeated answers
 * and checks the question type.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class QuizValidator : GoogleStructuredDataValidator
{
    public QuizValidator()
        : base(TypeRules, "Quiz", "Education Q&A", isGoogleFeature: true)
    {
    }

    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("hasPart", "Question", ValidateHasPart),
        Recommended("about", null, ValidateAbout),
        Recommended("educationalAlignment", "AlignmentObject", ValidateEducationalAlignment)
    ];

    private static readonly ValidatorProperty[] QuestionRules =
    [
        Required("acceptedAnswer", "Answer"),
        Required("eduQuestionType"),
        Required("text")
    ];

    private static readonly ValidatorProperty[] AboutRules =
    [
        Recommended("name")
    ];

    private static readonly ValidatorProperty[] EducationalAlignmentRules =
    [
        Recommended("alignmentType"),
        Recommended("targetName")
    ];

    private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
        new Dictionary<string, ValidatorProperty[]>
        {
            ["hasPart"] = QuestionRules,
            ["about"] = AboutRules,
            ["educationalAlignment"] = EducationalAlignmentRules
        };

    /// <summary>
    /// Only an object value is checked, so a plain value for hasPart gets no nested rules. Missing
    /// question fields are added first, and then each property of the question is scanned once, in
    /// order.
    /// </summary>
    private static void ValidateHasPart(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object == null)
            return;

        var hasPartObject = property.Object;

        validator.AddMissingNestedRules(hasPartObject, QuestionRules);

        var acceptedAnswerCounter = 0;
        foreach (var questionProperty in hasPartObject.Properties)
        {
            if (questionProperty.Name.Equals("acceptedAnswer", StringComparison.Ordinal))
            {
                // The first acceptedAnswer passes and every later one is flagged, so three answers
                // leave two marked MultipleAcceptedAnswers, unless one of those already carries an
                // error.
                if (++acceptedAnswerCounter <= 1)
                    continue;

                if (!questionProperty.Error.HasValue)
                {
                    questionProperty.Error = ErrorType.MultipleAcceptedAnswers;
                }
            }
            else if (questionProperty.Object == null)
            {
                if (questionProperty.Error.HasValue)
                    continue;

                var questionPropertyValue = questionProperty.Value;

                // The comparison is ordinal, so "flashcard" or "Flashcard " is flagged and only
                // the exact text "Flashcard" passes. Properties that hold an object, or that
                // already carry an error, are skipped.
                if (questionPropertyValue != null &&
                    questionProperty.Name.Equals("eduQuestionType", StringComparison.Ordinal) &&
                    !string.Equals(questionPropertyValue.ToString(), "Flashcard", StringComparison.Ordinal))
                {
                    questionProperty.Error = ErrorType.EduQuestionTypeMustBeFlashcard;
                }
            }
        }
    }

    private static void ValidateAbout(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object != null)
            validator.AddMissingNestedRules(property.Object, AboutRules);
    }

    private static void ValidateEducationalAlignment(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object != null)
            validator.AddMissingNestedRules(property.Object, EducationalAlignmentRules);
    }
}
