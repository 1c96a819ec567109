/*
 * Holds one hreflang annotation row tied to a crawl by WebsiteAuditCrawlId. It carries the URL and
 * its hash, optional parent and sitemap hashes, the hreflang code on each side, its HreflangType,
 * and two optional check results.
 */
using System;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.International;

public class HreflangAnnotation
{
    public long Id { get; set; }
    public long WebsiteAuditCrawlId { get; set; }
    public string Url { get; set; }

    /// <summary>
    /// The three hash properties go through the named System.Text.Json converters instead of the
    /// default number handling. The nullable ones use the nullable converter.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? ParentUrlHash { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? SitemapUrlHash { get; set; }

    public string? ParentUrlHreflang { get; set; }
    public HreflangType Type { get; set; }
    public string? UrlHreflang { get; set; }
    /// <summary>
    /// Both flags are nullable, so a row can exist before either check has set them.
    /// </summary>
    public bool? IsValid { get; set; }
    public bool? IsReciprocal { get; set; }
}
