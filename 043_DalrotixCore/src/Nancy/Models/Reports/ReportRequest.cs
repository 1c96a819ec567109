/*
 * Request body that names a directory and a website audit crawl id.
 */
namespace Dalrotix.Core.Nancy.Models.Reports
{
    public class ReportRequest
    {
        public string DirectoryName { get; set; }

        public long WebsiteAuditCrawlId { get; set; }
    }
}
