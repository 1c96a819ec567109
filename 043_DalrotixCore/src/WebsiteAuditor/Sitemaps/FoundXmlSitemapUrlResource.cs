/*
 * Pairs a page URL hash with the hash of the sitemap that lists it, and both longs are serialized
 * through LongToStringConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps
{
    public class FoundXmlSitemapUrlResource : IXmlSitemapUrlResource
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long SitemapUrlHash { get; set; }
    }
}
