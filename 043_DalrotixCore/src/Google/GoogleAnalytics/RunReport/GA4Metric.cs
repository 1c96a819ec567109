/*
 * A requested GA4 metric, given by Name or Expression, with an Invisible flag.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport
{
    public class GA4Metric
    {
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Invisible { get; set; }
    }
}
