/*
 * Picks which Answer properties to require or recommend from the name of the property that holds
 * the answer. suggestedAnswer needs text, acceptedAnswer gets answerExplanation recommended, and
 * position and comment are recommended either way.
 */
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Schema
{
    internal class AnswerValidator : GoogleStructuredDataValidator
    {
        public AnswerValidator() : base("Answer")
        {
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Any other property name adds only the two rules at the end.
            if (property.Name == "suggestedAnswer")
            {
                AddRequiredValidatorProperty("text");
                AddRecommendedValidatorProperty("encodingFormat");
            }
            else if (property.Name == "acceptedAnswer")
            {
                AddRecommendedValidatorProperty("answerExplanation");
            }

            AddRecommendedValidatorProperty("position");
            AddRecommendedValidatorProperty("comment");
        }
    }
}
