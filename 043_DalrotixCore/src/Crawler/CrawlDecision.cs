/*
 * Result of one crawl decision: Allow gates the action, Reason starts empty rather than null, and
 * the exclusion and stop flags report further outcomes.
 */
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls;

namespace Dalrotix.Core.Crawler
{
    internal class CrawlDecision
    {
        public CrawlDecision()
        {
            this.Reason = string.Empty;
        }

        public bool Allow { get; set; }

        public bool Excluded { get; set; }

        public bool MaximumUrlsReached { get; set; }

        public ExcludedUrlReason? ExcludedUrlReason { get; set; }

        public string Reason { get; set; }

        public bool ShouldStopCrawl { get; set; }

        public bool ShouldHardStopCrawl { get; set; }
    }
}
