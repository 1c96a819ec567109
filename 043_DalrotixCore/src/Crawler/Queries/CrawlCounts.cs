/*
 * Holds crawl totals filled in by the count queries; any field a query does not set stays zero.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler.Queries
{
    public sealed class CrawlCounts
    {
        public int Remaining { get; set; }
        public int Crawled { get; set; }
        public int Success { get; set; }
        public int Redirect { get; set; }
        public int NotFound { get; set; }
        public int Error { get; set; }
        public int Forbidden { get; set; }
        public int Timeout { get; set; }
        public int Disallowed { get; set; }
        public int Excluded { get; set; }
        /// <summary>
        /// Null until a query finds crawled rows; after that it holds at most the 50 newest log
        /// entries.
        /// </summary>
        public List<CrawledLogItem>? Items { get; set; }

        public int HtmlPagesCrawled { get; set; }
        public int HtmlPagesScheduled { get; set; }
    }
}
