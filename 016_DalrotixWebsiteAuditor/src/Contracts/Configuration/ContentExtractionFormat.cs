/*
 * Formats an extracted value may be read as, numbered 0 to 5 in order, with Text as the default.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentExtractionFormat>))]
    public enum ContentExtractionFormat
    {
        Text,
        Number,
        Decimal,
        Email,
        Telephone,
        Url,
    }
}
