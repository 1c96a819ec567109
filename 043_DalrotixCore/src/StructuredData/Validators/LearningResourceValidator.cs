/*
 * Makes learningResourceType the single required property of LearningResource, registered once at
 * construction.
 */
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Validators
{
    internal class LearningResourceValidator: GoogleStructuredDataValidator
    {
        public LearningResourceValidator() : base("LearningResource")
        {
            AddRequiredValidatorProperty("learningResourceType");
        }
    }
}
