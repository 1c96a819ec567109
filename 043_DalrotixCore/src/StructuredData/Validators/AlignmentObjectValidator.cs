/*
 * Registers four properties as recommended for AlignmentObject at construction. None is required,
 * and no per-object logic overrides the base class.
 */
using Dalrotix.StructuredData;

namespace Dalrotix.Core.StructuredData.Validators
{
    internal class AlignmentObjectValidator : GoogleStructuredDataValidator
    {
        public AlignmentObjectValidator() : base("AlignmentObject")
        {
            AddRecommendedValidatorProperty("alignmentType");
            AddRecommendedValidatorProperty("educationalFramework");
            AddRecommendedValidatorProperty("targetName");
            AddRecommendedValidatorProperty("targetUrl");
        }
    }
}
