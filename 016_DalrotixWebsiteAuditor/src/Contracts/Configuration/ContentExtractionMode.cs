/*
 * Extraction modes; CssPath is the only member, so it is also value 0 and the default.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentExtractionMode>))]
    public enum ContentExtractionMode
    {
        CssPath,
    }
}
