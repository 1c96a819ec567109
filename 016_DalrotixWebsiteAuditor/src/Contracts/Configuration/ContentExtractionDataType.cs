/*
 * Selects what content extraction takes from a match, numbered 0 to 4 in order with Text as the
 * default. OuterHtml is last at 4, so it does not sit beside InnerHtml (1).
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;
    
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentExtractionDataType>))]
    public enum ContentExtractionDataType
    {
        Text,
        InnerHtml,
        Attribute,
        Regex,
        OuterHtml,
    }
}
