/*
 * Validates InteractionCounter objects, where interactionType and userInteractionCount are both
 * required and no callbacks apply.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class InteractionCounterValidator()
	: GoogleStructuredDataValidator(TypeRules, "InteractionCounter", null, false)
{
	private static readonly ValidatorProperty[] TypeRules =
	[
		new ValidatorProperty { Name = "interactionType", Constraint = ValidationConstraint.Required },
		new ValidatorProperty { Name = "userInteractionCount", Constraint = ValidationConstraint.Required }
	];
}
