/*
 * One named date range for a GA4 report request, with start and end kept as strings.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport
{
    public class GA4DateRange
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Name { get; set; }
    }
}
