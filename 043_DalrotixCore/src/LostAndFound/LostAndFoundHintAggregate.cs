namespace Dalrotix.Core.LostAndFound
{
    /// <summary>
    /// Represents an aggregate count of URLs affected by a specific hint in a crawl comparison.
    /// </summary>
    public sealed class LostAndFoundHintAggregate
    {

        public long WebsiteAuditCrawlId { get; set; }

        /// <summary>
        /// The hint identifier (e.g., "AllBrokenLinks", "UrlsWithMissingH1")
        /// </summary>
        public string HintId { get; set; } = string.Empty;

        /// <summary>
        /// The bit position in the hint bitfield (0-2047)
        /// </summary>
        public int HintIndex { get; set; }

        /// <summary>
        /// Count of URLs tagged with this hint in both crawls (unchanged)
        /// </summary>
        public int RemainedCount { get; set; }

        /// <summary>
        /// Count of URLs newly tagged with this hint in the newer crawl
        /// </summary>
        public int AddedCount { get; set; }

        /// <summary>
        /// Count of URLs that are new additions with this hint
        /// </summary>
        public int NewCount { get; set; }

        /// <summary>
        /// Count of URLs that no longer have this hint in the newer crawl
        /// </summary>
        public int RemovedCount { get; set; }

        /// <summary>
        /// Count of URLs missing from the crawl that had this hint in the older crawl
        /// </summary>
        public int MissingCount { get; set; }

        /// <summary>
        /// Total URLs currently triggering this hint
        /// </summary>
        public int CurrentTotalCount => RemainedCount + AddedCount + NewCount;

        /// <summary>
        /// Total URLs that had this hint in the comparable crawl
        /// </summary>
        public int PreviousTotalCount => RemainedCount + RemovedCount + MissingCount;

        /// <summary>
        /// Net change in URLs triggering this hint
        /// </summary>
        public int NetChange => CurrentTotalCount - PreviousTotalCount;
    }
}
