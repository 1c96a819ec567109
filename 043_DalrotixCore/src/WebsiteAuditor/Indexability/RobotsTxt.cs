/*
 * Row model pairing a crawl id and host with robots.txt text.
 */
namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    public class RobotsTxt
    {
        public long WebsiteAuditCrawlId { get; set; }
        public string Host { get; set; }
        public string Text { get; set; }
    }
}
