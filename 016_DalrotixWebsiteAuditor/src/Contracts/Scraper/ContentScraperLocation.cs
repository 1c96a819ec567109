/*
 * Where a scraper reads a value: Html (0, the default), Text (1) or Attribute (2).
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.WebsiteAuditor.Contracts.Scraper
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentScraperLocation>))]
    public enum ContentScraperLocation
    {
        Html,
        Text,
        Attribute,
    }
}
