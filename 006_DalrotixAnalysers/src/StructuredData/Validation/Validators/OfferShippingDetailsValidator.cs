/*
 * Registers OfferShippingDetails for validation without supplying any property rules.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class OfferShippingDetailsValidator() : GoogleStructuredDataValidator("OfferShippingDetails", false);
