/*
 * Holds average page timing figures for one path within a website audit crawl, keyed by two URL
 * hashes and carrying a sample count. Both hashes go through LongToStringConverter whenever the
 * object is read or written as JSON, while the timing averages are plain decimals.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GaSpeedData
{
    public long Id { get ; set; }

    public long WebsiteAuditCrawlId { get; set; }

    public string Path { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHashWithoutProcotol { get; set; }

    public decimal AvgPageLoadTime { get; set; }

    public decimal AvgDomainLookupTime { get; set; }

    public decimal AvgPageDownloadTime { get; set; }

    public decimal AvgServerConnectionTime { get; set; }

    public decimal AvgServerResponseTime { get; set; }

    public decimal AvgDomContentLoadedTime { get; set; }

    public decimal AvgRedirectionTime { get; set; }

    public int SpeedMetricsSample { get; set; }
}
