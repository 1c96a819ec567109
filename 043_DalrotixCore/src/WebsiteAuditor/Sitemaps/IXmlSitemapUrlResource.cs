/*
 * Exposes a URL's hash paired with the hash of its sitemap URL.
 */
namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

public interface IXmlSitemapUrlResource
{
    long UrlHash { get; set; }

    long SitemapUrlHash { get; set; }
}
