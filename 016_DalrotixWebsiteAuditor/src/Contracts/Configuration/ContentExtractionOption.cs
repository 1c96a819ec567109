/*
 * Extraction setting with three values: Auto (0, so the default), Dom (1) and Off (2).
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentExtractionOption>))]
    public enum ContentExtractionOption
    {
        Auto,
        Dom,
        Off
    }
}
