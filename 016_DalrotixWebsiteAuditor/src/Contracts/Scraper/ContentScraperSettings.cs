/*
 * One content-scraping rule with a name, a pattern, its type and location, an optional attribute,
 * and a Position number read through IntConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Scraper
{
    public class ContentScraperSettings
    {
        [JsonConverter(typeof(IntConverter))]
        public int Position { get; set; }

        public string Name { get; set; }

        public string Pattern { get; set; }

        public ContentScraperType Type { get; set; }

        public ContentScraperLocation Location { get; set; }

        public string Attribute { get; set; }
    }
}
