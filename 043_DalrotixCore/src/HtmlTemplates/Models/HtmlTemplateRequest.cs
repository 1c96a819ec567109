/*
 * Request model that identifies one HTML template by its number within a website audit crawl.
 */
namespace Dalrotix.Core.HtmlTemplates.Models;

public class HtmlTemplateRequest
{
    public int TemplateNumber { get; set; }

    public long WebsiteAuditCrawlId { get; set; }
}
