/*
 * Holds one crawl log record: an id plus integer counters for crawl progress, throughput, outcome
 * counts by status and URL type, and average time to first byte.
 */
namespace Dalrotix.Core.WebsiteAuditor
{
    public class WebsiteAuditCrawlLog
    {
        public int Id { get; set; }

        public int Counter { get; set; }
        public int UrlsPerSecond { get; set; }
        public int TimedOutCount { get; set; }
        public int SuccessCount { get; set; }
        public int Scheduled { get; set; }
        public int RedirectCount { get; set; }
        public int NotFoundCount { get; set; }
        public int InternalCount { get; set; }
        public int ForbiddenCount { get; set; }
        public int ResourceCount { get; set; }
        public int ExternalCount { get; set; }
        public int ErrorCount { get; set; }
        public int DisallowCount { get; set; }
        public int AverageTimeToFirstByte { get; set; }
        public int CrawlCount { get; set; }
        /// <summary>
        /// Completion is an int here but a decimal in WebsiteAuditorState.
        /// </summary>
        public int Completion { get; set; }
    }
}
