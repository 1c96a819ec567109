/*
 * Scraper kinds: None is 0 and so the default, followed by Css (1), XPath (2) and Regex (3).
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.WebsiteAuditor.Contracts.Scraper
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentScraperType>))]
    public enum ContentScraperType
    {
        None,
        Css,
        XPath,
        Regex,
    }
}
