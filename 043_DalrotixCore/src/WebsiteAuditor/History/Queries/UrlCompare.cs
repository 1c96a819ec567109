/*
 * Pairs a URL hash with a nullable crawl status for comparing crawls.
 */
namespace Dalrotix.Core.WebsiteAuditor.History.Queries {
    public class UrlCompare {
        public long UrlHash { get; set; }
        public int? CrawlStatus { get; set; }
    }
}
