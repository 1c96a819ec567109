/*
 * Carries a start URL and a file path for queuing a sitemap extraction.
 */
namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Models;

public class AddXmlSitemapExtractorRequest
{        
    public string StartUrl { get; set; }

    public string FilePath { get; set; }
}
