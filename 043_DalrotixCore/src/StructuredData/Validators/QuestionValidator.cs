/*
 * Declares the rules for Question objects entirely in the constructor; nothing is overridden, so
 * checking relies on the base class acting on these registrations. acceptedAnswer and
 * suggestedAnswer are both required and tagged with the Answer type, three plain properties are
 * required, and six are recommended.
 */
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Validators
{
    internal class QuestionValidator : GoogleStructuredDataValidator
    {
        public QuestionValidator() : base("Question")
        {
            // These two use full ValidatorProperty entries because each carries a Thing besides
            // its name and constraint.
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
