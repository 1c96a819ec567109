/*
 * Turns an already classified MetricStatus into display text and colors for performance results.
 * Each label method pairs the status with its threshold wording, picking mobile or desktop text
 * where it takes an isMobile flag. The two color methods give a solid hex color and a
 * half-transparent rgba of the same hue. Nothing here measures or compares metric values.
 */
namespace Dalrotix.Core.WebsiteAuditor.Performance;

internal static class PerformanceMetricStrings
{
    /// <summary>
    /// Any status other than Good or NeedsImprovement, including an undefined enum value, falls to
    /// the discard arm and reads as Poor; every method below uses the same fallback.
    /// </summary>
    public static string FirstContentfulPaintString(MetricStatus status, bool isMobile) => status switch {
        MetricStatus.Good => isMobile ? "Good <= 1800ms" : "Good <= 934ms",
        MetricStatus.NeedsImprovement => isMobile ? "Needs Improvement <= 3000ms" : "Needs Improvement <= 1600ms",
        _ => isMobile ? "Poor > 3000ms" : "Poor > 1600ms"
    };

    public static string LargestContentfulPaintString(MetricStatus status, bool isMobile) => status switch {
        MetricStatus.Good => isMobile ? "Good <= 2500ms" : "Good <= 1200ms",
        MetricStatus.NeedsImprovement => isMobile ? "Needs Improvement <= 4000ms" : "Needs Improvement <= 2400ms",
        _ => isMobile ? "Poor > 4000ms" : "Poor >  2400ms"
    };

    public static string CumulativeLayoutShiftString(MetricStatus status) => status switch {
        MetricStatus.Good => "Good <= 0.1",
        MetricStatus.NeedsImprovement => "Needs Improvement <= 0.26",
        _ => "Poor > 0.26"
    };

    /// <summary>
    /// Unlike the millisecond labels, these thresholds carry no unit suffix.
    /// </summary>
    public static string TimeToFirstByteString(MetricStatus status) => status switch {
        MetricStatus.Good => "Good <= 200",
        MetricStatus.NeedsImprovement => "Needs Improvement <= 600",
        _ => "Poor > 600"
    };

    public static string TimeToInteractiveString(MetricStatus status, bool isMobile) => status switch {
        MetricStatus.Good => isMobile ? "Good <= 3785ms" : "Good <= 2468ms",
        MetricStatus.NeedsImprovement => isMobile ? "Needs Improvement <= 7350ms" : "Needs Improvement <= 4500ms",
        _ => isMobile ? "Poor > 7350ms" : "Poor > 4500ms"
    };

    public static string TotalBlockingTimeString(MetricStatus status, bool isMobile) => status switch {
        MetricStatus.Good => isMobile ? "Good <= 200ms" : "Good <= 150ms",
        MetricStatus.NeedsImprovement => isMobile ? "Needs Improvement <= 600ms" : "Needs Improvement <= 350ms",
        _ => isMobile ? "Poor > 600ms" : "Poor > 350ms"
    };

    /// <summary>
    /// Score labels use &gt;= because a higher score is better, so the bands run opposite to the
    /// timing metrics.
    /// </summary>
    public static string PerformanceScoreString(MetricStatus status) => status switch {
        MetricStatus.Good => "Good >= 90",
        MetricStatus.NeedsImprovement => "Needs Improvement >= 50",
        _ => "Poor < 50"
    };

    public static string GetColor(MetricStatus status) => status switch {
        MetricStatus.Good => "#21ba45",
        MetricStatus.NeedsImprovement => "#FBBD08",
        _ => "#db2828"
    };

    /// <summary>
    /// Same RGB as GetColor (#21ba45 is 33, 186, 69) at 0.50 alpha, so cell backgrounds come out
    /// lighter than the solid color.
    /// </summary>
    public static string GetTableCellColor(MetricStatus status) => status switch {
        MetricStatus.Good => "rgba(33, 186, 69, 0.50)",
        MetricStatus.NeedsImprovement => "rgba(251, 189, 8, 0.50)",
        _ => "rgba(219, 40, 40, 0.50)"
    };
}
