/*
 * Validates HowToTool objects through HowToSupplyValidator, changing only the type name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class HowToToolValidator()
	: HowToSupplyValidator(name: "HowToTool")
{
}
