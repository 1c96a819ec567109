/*
 * Validates HowToSupply objects without rules of its own; the name parameter lets
 * HowToToolValidator reuse it.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class HowToSupplyValidator(string name) 
	: GoogleStructuredDataValidator(name, null, false)
{
	#region Public Constructors

	public HowToSupplyValidator()
		: this(name: "HowToSupply")
	{
	}

	#endregion
}
