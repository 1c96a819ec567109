/*
 * Carries the id of a queued sitemap request, used for progress lookups.
 */
namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Models;

public class XmlSitemapFileRequest
{
    public long Id { get; set; }        
}
