/*
 * A sitemap record that carries fetch results (status, compression, MIME type, encoding,
 * redirect), where the sitemap was found, whether it is an index, and counts of the URLs it holds
 * grouped by problem. Sitemaps link to a parent through ParentSitemapUrlHash and can hold child
 * sitemaps directly. The hash fields are written to JSON through LongToStringConverter, unlike the
 * plain Id and crawl id.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public class XmlSitemap
{
    public long Id { get; set; }

    public long WebsiteAuditCrawlId { get; set; }

    public int StatusCode { get; set; }

    public bool IsZipped { get; set; }

    public string MimeType { get; set; }

    public string Encoding { get; set; }

    public string RedirectUrl { get; set; }

    /// <summary>
    /// This matches the SitemapUrlHash of the parent sitemap, which is how a nested sitemap is
    /// linked to the index that listed it.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long ParentSitemapUrlHash { get; set; }

    public bool FoundInRobots { get; set; }

    public bool FoundInGoogleSearchConsole { get; set; }

    public string SitemapUrl { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long SitemapUrlHash { get; set; }

    public bool IsFile { get; set; }

    public string SitemapFile { get; set; }

    public bool IsIndex { get; set; }

    public bool IsNestedIndex { get; set; }

    public bool IsInternal { get; set; }

    public string Error { get; set; }

    public string Warning { get; set; }

    public int SitemapsCount { get; set; }

    public int TotalUrls { get; set; }

    public int DuplicateUrls { get; set; }

    public int InvalidUrls { get; set; }

    public int UrlCount { get; set; }

    public int Broken { get; set; }

    public int Disallowed { get; set; }

    public int Redirected { get; set; }

    public int Noindexed { get; set; }

    public int Relative { get; set; }

    public int Malformed { get; set; }

    public int Canonicalized { get; set; }

    /// <summary>
    /// This list is not created by the class, so it is null until a caller assigns it.
    /// </summary>
    public List<XmlSitemap> ChildrenXmlSitemaps { get; set; }
}
