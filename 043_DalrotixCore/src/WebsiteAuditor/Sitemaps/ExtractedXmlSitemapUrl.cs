/*
 * A sitemap URL entry extended with its hreflang details, including language, region and internal
 * or self-reference checks. The nullable flags stay null until something sets them, so null is
 * distinct from false.
 */
namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public class ExtractedXmlSitemapUrl : XmlSitemapUrl
{
    public string Hreflang { get; set; }

    public bool? ValidHreflang { get; set; }

    public bool? IsInternal { get; set; }

    public bool? SelfReferenceHreflangIncluded { get; set; }

    public string HreflangLanguage { get; set; }

    public string HreflangLanguageCode { get; set; }

    public string HreflangRegion { get; set; }

    public string HreflangCountryCode { get; set; }

    public List<ExtractedXmlSitemapHreflang> Hreflangs { get; set; }

    /// <summary>
    /// The alternates list is created empty here, so a URL with no hreflang entries has a usable
    /// list rather than null.
    /// </summary>
    public ExtractedXmlSitemapUrl()
    {
        this.Hreflangs = new List<ExtractedXmlSitemapHreflang>();
    }
}
