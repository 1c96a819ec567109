/*
 * Request that carries a crawl id, a template id and number, and the name to apply.
 */
namespace Dalrotix.Core.HtmlTemplates.Models;

public class UpdateNameRequest
{
    public int WebsiteAuditCrawlId { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public int TemplateNumber { get; set; }
}
