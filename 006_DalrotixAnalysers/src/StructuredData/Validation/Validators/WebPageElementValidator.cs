/*
 * Validates WebPageElement objects while passing the base no property rules.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class WebPageElementValidator : GoogleStructuredDataValidator
{
    public WebPageElementValidator()
        : base("WebPageElement", null, false)
    {
    }
}
