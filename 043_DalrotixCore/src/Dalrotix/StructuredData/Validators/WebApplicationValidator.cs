/*
 * Reuses every SoftwareApplication rule unchanged, validating them under the WebApplication type
 * name.
 */
namespace Dalrotix.StructuredData.Validators
{
    using Dalrotix.Core.StructuredData;

    internal class WebApplicationValidator : SoftwareApplicationValidator
    {
        public WebApplicationValidator() : base("WebApplication")
        {
        }
    }
}
