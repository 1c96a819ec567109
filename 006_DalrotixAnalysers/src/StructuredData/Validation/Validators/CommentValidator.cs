/*
 * Validates Comment with a single recommended text property and no checks of its own.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class CommentValidator : GoogleStructuredDataValidator
{
    public CommentValidator() : base(TypeRules, "Comment") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Recommended("text")
    ];
}
