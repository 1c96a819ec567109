/*
 * A sitemap record that can nest further extracted sitemaps, with that list created empty on
 * construction.
 */
namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public sealed class ExtractedXmlSitemap : XmlSitemap
{
    public ExtractedXmlSitemap()
    {
        this.Sitemaps = new();
    }

    public List<ExtractedXmlSitemap> Sitemaps { get; set; }
}
