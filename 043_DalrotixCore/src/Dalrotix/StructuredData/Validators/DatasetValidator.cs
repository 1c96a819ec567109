/*
 * Describes which Dataset properties are required or recommended, mostly through the short
 * AddRequiredValidatorProperty and AddRecommendedValidatorProperty helpers. Full ValidatorProperty
 * objects are used only where a Thing must be named, as for creator and spatialCoverage. No
 * per-object logic is added.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class DatasetValidator : GoogleStructuredDataValidator
    {
        public DatasetValidator() 
            : base("Dataset", true)
        {
            AddRequiredValidatorProperty("description");
            AddRequiredValidatorProperty("name");
            AddRecommendedValidatorProperty("alternateName");
            AddValidatorProperty(new ValidatorProperty { Name = "creator", Constraint = ValidationConstraint.Recommended, Thing = "Person|Organization" });
            AddRecommendedValidatorProperty("citation");
            // isPartOf and hasPart share one registration under the combined pipe-separated name
            // rather than two separate entries.
            AddRecommendedValidatorProperty("isPartOf|hasPart");
            AddRecommendedValidatorProperty("identifier");
            AddRecommendedValidatorProperty("keywords");
            AddRecommendedValidatorProperty("license");
            AddRecommendedValidatorProperty("sameAs");
            AddValidatorProperty(new ValidatorProperty { Name = "spatialCoverage", Constraint = ValidationConstraint.Recommended, Thing = "Text|SpatialCoverage" });
            AddRecommendedValidatorProperty("temporalCoverage");
            AddRecommendedValidatorProperty("variableMeasured");
            AddRecommendedValidatorProperty("version");
            AddRecommendedValidatorProperty("url");
            AddRecommendedValidatorProperty("funder");
        }
    }
}
