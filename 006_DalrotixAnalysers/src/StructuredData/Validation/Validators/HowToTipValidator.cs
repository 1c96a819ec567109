/*
 * Validates HowToTip objects without rules of its own; the name parameter lets
 * HowToDirectionValidator reuse it.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class HowToTipValidator(string name)
	: GoogleStructuredDataValidator(name, null, false)
{
	#region Public Constructors

	public HowToTipValidator()
		: this(name: "HowToTip")
	{
	}

	#endregion
}
