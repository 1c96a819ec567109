/*
 * Holds one URL listed in a sitemap, with its optional crawl, indexability and canonical statuses,
 * and SitemapUrlHash, which links it to its sitemap.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public class XmlSitemapUrl : IXmlSitemapUrlResource
{
    public long Id { get; set; }

    /// <summary>
    /// Written to JSON and read back as a string through LongToStringConverter.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }
    public string Url { get; set; }
    public IndexableStatus? IndexableStatus { get; set; }
    public CrawlStatus? CrawlStatus { get; set; }
    public CanonicalStatus? CanonicalStatus { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long SitemapUrlHash { get; set; }
}
