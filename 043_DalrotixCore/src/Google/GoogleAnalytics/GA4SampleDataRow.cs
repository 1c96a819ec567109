/*
 * Holds one sampled GA4 report row: a host and path with their page view, session and user counts.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics;

// ReSharper disable once InconsistentNaming
public class GA4SampleDataRow
{
    public string Host { get; set; }

    public string Path { get; set; }

    public long ScreenPageViews { get; set; }

    public long Sessions { get; set; }

    public long Users { get; set; }
}
