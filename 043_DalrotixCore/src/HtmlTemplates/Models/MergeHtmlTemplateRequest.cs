/*
 * Request that carries a crawl id and the ids of the two templates involved in a merge.
 */
namespace Dalrotix.Core.HtmlTemplates.Models;

public class MergeHtmlTemplateRequest
{
    public int WebsiteAuditCrawlId { get; set; }

    public int HtmlTemplateId { get; set; }

    public int MergeHtmlTemplateId { get; set; }
}
