/*
 * Turns a Speed tier into HTML-escaped label text for three timing metrics, each with its own
 * millisecond bands, and into a hex colour, so one tier shows the same band name and colour
 * throughout a report.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls;

internal static class SpeedToString
{
    public static string FirstMeaningfulPaintString(Speed speed)
    {
        // Any value other than the three listed, such as Slowest, falls to the default arm; < and
        // > are written as HTML entities.
        return speed switch
        {
            Speed.Fast => "Fast (&lt; 1000ms)",
            Speed.Medium => "Medium (1000ms to 2000ms)",
            Speed.Slow => "Slow (2000ms to 3000ms)",
            _ => "Slowest (&gt; 3000ms)"
        };
    }

    public static string TimeToFirstByteString(Speed speed)
    {
        return speed switch
        {
            Speed.Fast => "Fast (&lt; 200ms)",
            Speed.Medium => "Medium (200ms to 300ms)",
            Speed.Slow => "Slow (300ms to 500ms)",
            _ => "Slowest (&gt; 500ms)"
        };
    }

    public static string DownloadString(Speed speed)
    {
        return speed switch
        {
            Speed.Fast => "Fast (&lt; 1000ms)",
            Speed.Medium => "Medium (1000ms to 2500ms)",
            Speed.Slow => "Slow (2500ms to 4000ms)",
            _ => "Slowest (&gt; 4000ms)"
        };
    }

    public static string GetColor(Speed speed)
    {
        return speed switch
        {
            Speed.Fast => "#21ba45",
            Speed.Medium => "#FBBD08",
            Speed.Slow => "#f2711c",
            _ => "#db2828"
        };
    }
}
