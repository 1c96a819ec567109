/*
 * Holds one grouped row: a percentile value, a link count and a URL count.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class IncomingLinkPercentileItem
    {
        public int Percentile { get; set; }

        public int Links { get; set; }

        public int Urls { get; set; }
    }
}
