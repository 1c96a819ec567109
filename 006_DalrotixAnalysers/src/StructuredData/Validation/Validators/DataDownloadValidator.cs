
/*
 * Validates DataDownload: contentUrl is required and encodingFormat recommended. DatasetValidator
 * applies the same two rules to a dataset's inline distribution objects.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class DataDownloadValidator : GoogleStructuredDataValidator
{
    public DataDownloadValidator() : base(TypeRules, "DataDownload") { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty{ Name = "contentUrl", Constraint = ValidationConstraint.Required },
        new ValidatorProperty{ Name = "encodingFormat", Constraint = ValidationConstraint.Recommended }
    ];
}
