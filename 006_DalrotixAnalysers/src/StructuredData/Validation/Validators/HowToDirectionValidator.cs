/*
 * Validates HowToDirection objects by reusing HowToTipValidator with only the type name changed.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class HowToDirectionValidator() 
	: HowToTipValidator(name: "HowToDirection")
{
}
