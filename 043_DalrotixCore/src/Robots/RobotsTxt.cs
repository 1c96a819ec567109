/*
 * Pairs a website audit crawl id and host with robots.txt text.
 */
namespace Dalrotix.Core.Robots
{
    public sealed class RobotsTxt
    {
        public long WebsiteAuditCrawlId { get; set; }
        public string Host { get; set; }
        public string Text { get; set; }
    }
}
