/*
 * Requires startOffset-input and an EntryPoint or URL target on a SeekToAction, but only when its
 * parent is a VideoObject. Under any other parent the rules are cleared before checking.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class SeekToActionValidator : GoogleStructuredDataValidator
{
    public SeekToActionValidator()
        : base(TypeRules, "SeekToAction")
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("startOffset-input"),
        Required("target", "EntryPoint|URL")
    ];

    protected override void ValidateObject(
        StructuredDataObject @object,
        StructuredDataObject? parentObject,
        bool isAmp,
        StructuredDataProperty? property)
    {
        // A missing parent gives a null SchemaType, which fails the ordinal match, so a top-level
        // SeekToAction also has its rules cleared.
        if (!string.Equals(parentObject?.SchemaType, "VideoObject", StringComparison.Ordinal))
        {
            ClearRules();
        }
    }

    protected override void PostObjectValidation(
        StructuredDataObject @object,
        StructuredDataObject? parentObject,
        bool isAmp)
    {
        //Dynamic variables are optional so remove this error if it ever exists
        var queryInput = @object.FindProperty("startOffset-input", StringComparison.OrdinalIgnoreCase);

        // Only an InvalidProperty error is removed; other errors on startOffset-input remain.
        if (queryInput is { Error: ErrorType.InvalidProperty })
        {
            queryInput.Error = null;
        }
    }
}
