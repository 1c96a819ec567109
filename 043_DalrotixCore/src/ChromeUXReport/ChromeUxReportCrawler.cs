/*
 * Holds one URL's report values. For each of four metrics (largest contentful paint, cumulative
 * layout shift, first contentful paint and first input delay) there is a headline value plus three
 * doubles named for good, needs-improvement and poor. An optional error text completes the entry.
 */
namespace Dalrotix.Core.ChromeUXReport
{
    class ChromeUsReportCrawler
    {

    }

    class CruxUrlEntry
    {
        public long Id { get; set; }
        public string Url { get; set; }

        public double CruxLargestContentfulPaint { get; set; }
        public double CruxLargestContentfulPaintGood { get; set; }
        public double CruxLargestContentfulPaintNeedsImprovement { get; set; }
        public double CruxLargestContentfulPaintPoor { get; set; }

        public double CruxCumulativeLayoutShift { get; set; }
        public double CruxCumulativeLayoutShiftGood { get; set; }
        public double CruxCumulativeLayoutShiftNeedsImprovement { get; set; }
        public double CruxCumulativeLayoutShiftPoor { get; set; }

        public double CruxFirstContentfulPaint { get; set; }
        public double CruxFirstContentfulPaintGood { get; set; }
        public double CruxFirstContentfulPaintNeedsImprovement { get; set; }
        public double CruxFirstContentfulPaintPoor { get; set; }

        public double CruxFirstInputDelay { get; set; }
        public double CruxFirstInputDelayGood { get; set; }
        public double CruxFirstInputDelayNeedsImprovement { get; set; }
        public double CruxFirstInputDelayPoor { get; set; }

        public string CruxError { get; set; }
    }

}
