/*
 * Requires a geo property on SpatialCoverage entities; Place is passed to the base alongside the
 * type name.
 */
namespace Dalrotix.StructuredData.Validators
{
    using Dalrotix.Core.StructuredData;

    class SpatialCoverageValidator : GoogleStructuredDataValidator
    {
        public SpatialCoverageValidator() : base("SpatialCoverage", "Place")
        {
            this.AddValidatorProperty(new ValidatorProperty
            {
                Name = "geo",
                Constraint = ValidationConstraint.Required
            });
        }
    }
}
