/*
 * Carries a single URL for queuing a sitemap by its address.
 */
namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Models;

public class AddXmlSitemapUrlRequest
{
    public string Url { get; set; }
}
