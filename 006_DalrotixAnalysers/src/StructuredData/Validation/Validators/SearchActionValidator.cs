/*
 * Validates SearchAction without type rules of its own. After validation it clears an
 * InvalidProperty error on query-input, which is found ignoring case.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class SearchActionValidator : GoogleStructuredDataValidator
{
    public SearchActionValidator()
        : base("SearchAction")
    {
    }

    protected override void PostObjectValidation(
        StructuredDataObject @object,
        StructuredDataObject? parentObject,
        bool isAmp)
    {
        //Dynamic variables are optional so remove this error if it ever exists
        //https://developers.google.com/search/docs/appearance/site-names
        var queryInput = @object.FindProperty("query-input", StringComparison.OrdinalIgnoreCase);

        // Only InvalidProperty is cleared; any other error on query-input stays.
        if (queryInput is { Error: ErrorType.InvalidProperty })
        {
            queryInput.Error = null;
        }
    }
}
