/*
 * Row shape for one outgoing hreflang annotation, filled by OutgoingHreflangByUrlHashQuery through
 * Dapper's column-to-property mapping.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public class OutgoingHreflangUrl
{
    public string Url { get; set; }

    public string Host { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    public int HttpStatus { get; set; }

    public string SitemapUrl { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? SitemapUrlHash { get; set; }

    /// <summary>
    /// TypeEnum receives the stored type, and Type later holds its split display text.
    /// </summary>
    public HreflangType TypeEnum { get; set; }

    public string Type { get; set; }

    public string Hreflang { get; set; }

    public string IsValid { get; set; }

    public string IsReciprocal { get; set; }
}
