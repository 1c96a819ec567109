/*
 * Requires contentUrl and recommends encodingFormat on DataDownload objects, leaving all
 * validation to the base class through these two registrations.
 */
using Dalrotix.Core.StructuredData;

namespace Dalrotix.StructuredData.Validators
{
    internal class DataDownloadValidator : GoogleStructuredDataValidator
    {
        public DataDownloadValidator() 
            : base("DataDownload")
        {
            AddValidatorProperty(new ValidatorProperty { Name = "contentUrl", Constraint = ValidationConstraint.Required });
            AddValidatorProperty(new ValidatorProperty { Name = "encodingFormat", Constraint = ValidationConstraint.Recommended });
        }
    }
}
