/*
 * Settings holder for a Google Analytics report, with a single integer property.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics
{
    public class GAReportSettings
    {
        public int MyProperty { get; set; }

    }
}
