/*
 * Validates WebApplication objects with the SoftwareApplicationValidator rules, passing only the
 * type name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators
{
    /// <summary>
    /// https://schema.org/WebApplication
    /// </summary>
    public sealed class WebApplicationValidator : SoftwareApplicationValidator
    {
        public WebApplicationValidator()
            : base("WebApplication")
        {
        }
    }
}
