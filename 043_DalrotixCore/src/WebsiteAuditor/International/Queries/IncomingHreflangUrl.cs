/*
 * Row shape for one incoming hreflang link: the linking page's URL, host, HTTP and indexability
 * status, the sitemap it came from, and the hreflang type, code and check results.
 */
using System.Text.Json.Serialization;
using Dalrotix.Common.Extensions;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed record IncomingHreflangUrl
{
    public string Url { get; set; }

    public string Host { get; set; }

    /// <summary>
    /// Both hash properties go through custom JSON converters; the sitemap hash uses the nullable
    /// variant, so a missing sitemap hash stays allowed.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    public int HttpStatus { get; set; }

    public string IndexableStatus { get; set; }

    public string SitemapUrl { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? SitemapUrlHash { get; set; }

    public HreflangType TypeEnum { get; set; }

    public string Type { get; set; }

    public string Hreflang { get; set; }

    public string IsValid { get; set; }

    public string IsReciprocal { get; set; }
}
