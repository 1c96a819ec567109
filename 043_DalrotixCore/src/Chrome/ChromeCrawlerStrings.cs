/*
 * Holds named text values as internal static readonly string fields, so code in the same assembly
 * can read them by name. A readonly field can only be assigned while the type is being
 * initialized, so every value stays fixed afterward.
 */
using System.Runtime.CompilerServices;

namespace Dalrotix.Core.Chrome;

internal static class ChromeCrawlerStrings
{
	/// <summary>
	/// Being static, this field holds one value that every caller shares. The same holds for each
	/// field below.
	/// </summary>
	internal static readonly string HasBody;

	internal static readonly string AddScript;

	internal static readonly string WebvitalsNewPageScript;

	internal static readonly string CumulativeLayoutShiftScript;

	internal static readonly string PerformanceInsightsNewPageScript;

	internal static readonly string PerformanceInsightsCaptureScript;

	internal static readonly string TimeToInteractiveScript;

	internal static readonly string CumulativeLayoutShiftScore;

	internal static readonly string LargestContentfulPaint;

	internal static readonly string PaintEntries;

	internal static readonly string PerformanceTimingsResponse;

	internal static readonly string PerformanceTimingsWithFirstPaintResponse;

	internal static readonly string IframeRobotsSelector;

	internal static readonly string BodySelector;

	internal static readonly string CurrentPosition;

	internal static readonly string IframeRenderer;

	internal static readonly string SerializeWithShadowRoots;
}
