/*
 * Exposes a crawl's own id and its website audit id.
 */
namespace Dalrotix.Core.WebsiteAuditor;

public interface IWebsiteAuditCrawlIds
{
    long Id { get; set; }
    long WebsiteAuditId { get; set; }
}
