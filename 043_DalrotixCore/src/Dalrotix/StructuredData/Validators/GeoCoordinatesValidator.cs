/*
 * Registers latitude and longitude as recommended, not required, properties of GeoCoordinates;
 * neither carries a nested type or a callback, and no object-level checks are added.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class GeoCoordinatesValidator : GoogleStructuredDataValidator
    {
        public GeoCoordinatesValidator() : base("GeoCoordinates")
        {
            AddValidatorProperty(new ValidatorProperty()
            {
                Name = "latitude",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new ValidatorProperty()
            {
                Name = "longitude",
                Constraint = ValidationConstraint.Recommended,
            });
        }
    }
}
