/*
 * Requires mathExpression-input and target on a SolveMathAction and recommends eduQuestionType. It
 * then clears an InvalidProperty error on mathExpression-input, found ignoring case, and leaves
 * other error kinds untouched.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class SolveMathActionValidator : GoogleStructuredDataValidator
{
    public SolveMathActionValidator()
        : base(TypeRules, "SolveMathAction")
    {
    }

    protected override void PostObjectValidation(
        StructuredDataObject @object,
        StructuredDataObject? parentObject,
        bool isAmp)
    {
        //Dynamic variables are optional so remove this error if it ever exists
        var mathExpressionProperty =
            @object.FindProperty("mathExpression-input", StringComparison.OrdinalIgnoreCase);

        if (mathExpressionProperty is { Error: ErrorType.InvalidProperty })
        {
            mathExpressionProperty.Error = null;
        }
    }

    /// <summary>
    /// mathExpression-input is both required here and exempt from the InvalidProperty error, so it
    /// must be present but an InvalidProperty error on it is dropped.
    /// </summary>
    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("mathExpression-input"),
        Required("target"),
        Recommended("eduQuestionType")
    ];
}
