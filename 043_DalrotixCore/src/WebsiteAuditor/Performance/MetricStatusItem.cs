/*
 * Pairs a metric status with a count of URLs.
 */
namespace Dalrotix.Core.WebsiteAuditor.Performance
{
    public class MetricStatusItem
    {
        public MetricStatus Status { get; set; }
        public int Urls { get; set; }
    }
}
