/*
 * One hreflang alternate read from a sitemap, tied back to its sitemap through SitemapUrlHash,
 * with a validity flag and its language and region split into names and codes.
 */
namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public class ExtractedXmlSitemapHreflang
{
    public long Id { get; set; }

    public string Hreflang { get; set; }

    public string Url { get; set; }

    public long SitemapUrlHash { get; set; }

    public bool Valid { get; set; }

    public string Language { get; set; }

    public string LanguageCode { get; set; }

    public string Region { get; set; }

    public string RegionCode { get; set; }
}
