/*
 * Registers Place for validation without supplying any property rules.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class PlaceValidator() : GoogleStructuredDataValidator("Place", default, false);
