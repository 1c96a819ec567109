/*
 * Registers text as the only recommended property of Comment, with nothing required.
 */
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Validators
{
    internal class CommentValidator : GoogleStructuredDataValidator
    {
        public CommentValidator() : base("Comment")
        {
            AddRecommendedValidatorProperty("text");
        }
    }
}
