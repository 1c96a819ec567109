/*
 * Identifies a report by website audit id and crawl id.
 */
namespace Dalrotix.Core.HttpServer.Models.Reports;

public class ReportRequest
{
    public long WebsiteAuditCrawlId { get; set; }
    public long WebsiteAuditId { get; set; }
}
