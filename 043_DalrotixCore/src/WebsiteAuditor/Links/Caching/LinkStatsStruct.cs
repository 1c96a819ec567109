/*
 * Holds one link's inbound counters keyed by HrefHash; this struct is what LinkStatsSqliteCache
 * buffers, sums and upserts into its LinkStats table.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links.Caching
{
    public struct LinkStatsStruct
    {
        public bool Update { get; set; }
        public long HrefHash { get; set; }
        public int InternalInlinkCount { get; set; }
        public int InternalInlinkUrlCount { get; set; }
        public int InternalFollowInlinkCount { get; set; }
        public int InternalFollowedInlinkUrlCount { get; set; }
        public int InternalNofollowedInlinkUrlCount { get; set; }
        public int InternalNofollowInlinkCount { get; set; }
        public int InternalFollowContentInlinkCount { get; set; }
        public int InternalNofollowContentInlinkCount { get; set; }
        public int FollowInlinksWithNonDescriptiveText { get; set; }
        public int JavaScriptLinkCount { get; set; }

        /// <summary>
        /// Adds each counter of other into this instance and leaves HrefHash and Update unchanged,
        /// so only records for the same link should be merged. Because it mutates this, calling it
        /// on a copy leaves the stored value untouched. In an unchecked context, sums beyond
        /// int.MaxValue wrap around.
        /// </summary>
        public void Accumulate(LinkStatsStruct other)
        {
            InternalInlinkCount += other.InternalInlinkCount;
            InternalInlinkUrlCount += other.InternalInlinkUrlCount;
            InternalFollowInlinkCount += other.InternalFollowInlinkCount;
            InternalFollowedInlinkUrlCount += other.InternalFollowedInlinkUrlCount;
            InternalNofollowedInlinkUrlCount += other.InternalNofollowedInlinkUrlCount;
            InternalNofollowInlinkCount += other.InternalNofollowInlinkCount;
            InternalFollowContentInlinkCount += other.InternalFollowContentInlinkCount;
            InternalNofollowContentInlinkCount += other.InternalNofollowContentInlinkCount;
            FollowInlinksWithNonDescriptiveText += other.FollowInlinksWithNonDescriptiveText;
            JavaScriptLinkCount += other.JavaScriptLinkCount;
        }
    }
}
