/*
 * Holds per-depth averages of followed and nofollowed internal inlink counts, kept as decimals so
 * fractions survive.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class InlinkUrlAggregateItem
    {
        public int Depth { get; set; }

        public decimal Followed { get; set; }
        public decimal Nofollowed { get; set; }
    }
}
