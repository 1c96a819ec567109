/*
 * Validates HowToSection objects, passing no rule array of its own.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class HowToSectionValidator()
	: GoogleStructuredDataValidator("HowToSection", null, false)
{
}
