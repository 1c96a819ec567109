/*
 * Record pairing a URL hash with a nullable crawl status; the hash serializes through
 * LongToStringConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.History;

public sealed record UrlCompare
{
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    public int? CrawlStatus { get; set; }
}
