/*
 * Checks GeoCoordinates objects, where latitude and longitude are each only recommended and no
 * callbacks apply.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class GeoCoordinatesValidator()
	: GoogleStructuredDataValidator(TypeRules, "GeoCoordinates", null, false)
{
	private static readonly ValidatorProperty[] TypeRules =
	[
		new ValidatorProperty { Name = "latitude", Constraint = ValidationConstraint.Recommended },
		new ValidatorProperty { Name = "longitude", Constraint = ValidationConstraint.Recommended }
	];
}
