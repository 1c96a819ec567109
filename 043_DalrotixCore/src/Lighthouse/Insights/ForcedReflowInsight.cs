/*
 * Sums forced synchronous style and layout time from long animation frame records into insight
 * fields, then copies those fields onto a URL resource. Bind walks the longest frames and then the
 * most-forced frames as one sequence and skips repeats. For each frame it adds to a total, updates
 * the worst frame, counts frames at or above the threshold and tracks the longest style-and-layout
 * span. Only flagged frames feed per-function attribution, and the largest entry becomes the top
 * script and function. Write reads only what Bind stored on the result, rounding the millisecond
 * values.
 */
using System.Globalization;

using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Forced synchronous reflow, from the Long Animation Frame API.
/// </summary>
public static class ForcedReflowInsight
{
    /// <summary>
    /// The forced style and layout time at or above which a frame is flagged and its
    /// functions are attributed.
    /// </summary>
    internal const double FrameThresholdMs = 30;

    internal static void Bind(
        PerformanceInsightsResult result,
        List<LongAnimationFrameRecord> longestFrames,
        List<LongAnimationFrameRecord> mostForcedFrames,
        double cpuRate)
    {
        // With no frames in either list, every result field keeps its prior value instead of being
        // set to zero or null.
        if (longestFrames.Count == 0 && mostForcedFrames.Count == 0)
        {
            return;
        }

        var total = 0d;
        var worst = 0d;
        var flagged = 0;
        double? longest = null;
        List<FunctionForcedTime>? functions = null;

        // Indexes past the first list continue into the second, so i - longestFrames.Count
        // addresses mostForcedFrames.
        for (var i = 0; i < longestFrames.Count + mostForcedFrames.Count; i++)
        {
            var frame = i < longestFrames.Count ? longestFrames[i] : mostForcedFrames[i - longestFrames.Count];
            // Only entries from the second list are checked against the first, and a null entry in
            // either list is skipped.
            if (frame is null || (i >= longestFrames.Count && IsAmong(longestFrames, frame)))
            {
                continue;
            }

            // The frame's own forced duration is used when present, and main-frame script
            // durations are summed only when it is null. The value is then divided by cpuRate: 90
            // ms at cpuRate 3 gives 30 ms, which meets the threshold.
            var frameMs = (frame.ForcedStyleAndLayoutDuration ?? MainFrameForcedTime(frame.Scripts)) / cpuRate;
            total += frameMs;
            worst = Math.Max(worst, frameMs);

            if (frameMs >= FrameThresholdMs)
            {
                flagged++;
                functions ??= [];
                // Only flagged frames add to function attribution, so a function's total covers
                // flagged frames alone.
                AddFunctionTimes(functions, frame.Scripts, cpuRate);
            }

            if (frame.StyleAndLayoutStart > 0)
            {
                // The span from the start of style and layout to the end of the frame.
                var spanMs = (frame.StartTime + frame.Duration - frame.StyleAndLayoutStart) / cpuRate;
                // The first span replaces null through double.MinValue, and longest stays null if
                // no frame has a positive style and layout start. Example: start 1000, duration
                // 120, style and layout start 1080 and cpuRate 2 give 20 ms.
                longest = Math.Max(longest ?? double.MinValue, spanMs);
            }
        }

        result.ForcedReflowTotalMs = total;
        result.ForcedReflowWorstFrameMs = worst;
        result.ForcedReflowFlaggedFrames = flagged;
        result.LongestStyleAndLayoutMs = longest;

        FunctionForcedTime? top = null;
        foreach (var function in functions ?? [])
        {
            // Strictly greater keeps the earliest entry when two totals tie.
            if (top is null || function.Ms > top.Value.Ms)
            {
                top = function;
            }
        }

        // Top fields are set only when a flagged frame had attributable scripts; otherwise they
        // keep their prior values.
        if (top is not null)
        {
            result.ForcedReflowTopScriptUrl = top.Value.Script;
            result.ForcedReflowTopScriptMs = top.Value.Ms;
            result.ForcedReflowTopFunction = DescribeFunction(top.Value);
        }
    }

    /// <summary>
    /// Identity by content, not by reference: a frame matches when its start and duration
    /// are equal, so a frame already among the longest frames is not counted twice.
    /// </summary>
    private static bool IsAmong(List<LongAnimationFrameRecord> frames, LongAnimationFrameRecord frame)
    {
        foreach (var other in frames)
        {
            if (other is not null && other.StartTime == frame.StartTime && other.Duration == frame.Duration)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A script without a window attribution, or attributed to "self", ran in the main frame.
    /// </summary>
    private static bool IsMainFrame(LongAnimationFrameScriptRecord script) =>
        script.WindowAttribution is null || string.Equals(script.WindowAttribution, "self", StringComparison.Ordinal);

    private static double MainFrameForcedTime(List<LongAnimationFrameScriptRecord>? scripts)
    {
        var total = 0d;
        // A null or empty script list gives 0.
        foreach (var script in scripts ?? [])
        {
            if (script is not null && IsMainFrame(script))
            {
                total += script.ForcedStyleAndLayoutDuration;
            }
        }

        return total;
    }

    private static void AddFunctionTimes(List<FunctionForcedTime> functions, List<LongAnimationFrameScriptRecord>? scripts, double cpuRate)
    {
        foreach (var script in scripts ?? [])
        {
            // Skips null scripts, scripts with no positive forced time, scripts in another window,
            // and scripts whose invoker type is classic-script or module-script.
            if (script is null || script.ForcedStyleAndLayoutDuration <= 0 || !IsMainFrame(script) || string.Equals(script.InvokerType, "classic-script", StringComparison.Ordinal) || string.Equals(script.InvokerType, "module-script", StringComparison.Ordinal))
            {
                continue;
            }

            // The source URL names the entry, and the invoker is used when the URL is null or
            // empty.
            var name = string.IsNullOrEmpty(script.SourceUrl) ? script.Invoker : script.SourceUrl;
            var ms = script.ForcedStyleAndLayoutDuration / cpuRate;

            // Entries match on script name, function name and character position but not Ms, so
            // repeat calls accumulate into one entry.
            var existing = functions.FindIndex(f => string.Equals(f.Script, name, StringComparison.Ordinal) && string.Equals(f.Function, script.FunctionName, StringComparison.Ordinal) && f.CharPosition == script.CharPosition);
            if (existing < 0)
            {
                functions.Add(new FunctionForcedTime(name!, script.FunctionName, script.CharPosition, ms));
            }
            else
            {
                // A struct: += would store into a copy of the list element and be discarded.
                var prior = functions[existing];
                functions[existing] = prior with { Ms = prior.Ms + ms };
            }
        }
    }

    private static string DescribeFunction(FunctionForcedTime function)
    {
        // Example: function render at position 512 of app.js gives render @ app.js:512, while a
        // negative position leaves just app.js.
        string? location = function.CharPosition >= 0 && function.Script is not null
            ? string.Create(CultureInfo.InvariantCulture, $"{function.Script}:{function.CharPosition}")
            : function.Script;

        if (string.IsNullOrEmpty(function.Function))
        {
            return location!;
        }

        return location is null ? function.Function! : $"{function.Function} @ {location}";
    }

    internal static void Write(PerformanceInsightsResult insights, UrlResource urlResource)
    {
        // Counts and strings are copied unchanged, and only millisecond values pass through
        // LcpBreakdownInsight.RoundMs.
        urlResource.ForcedReflowTotalMs = LcpBreakdownInsight.RoundMs(insights.ForcedReflowTotalMs);
        urlResource.ForcedReflowWorstFrameMs = LcpBreakdownInsight.RoundMs(insights.ForcedReflowWorstFrameMs);
        urlResource.ForcedReflowFlaggedFrames = insights.ForcedReflowFlaggedFrames;
        urlResource.ForcedReflowTopScriptUrl = insights.ForcedReflowTopScriptUrl;
        urlResource.ForcedReflowTopScriptMs = LcpBreakdownInsight.RoundMs(insights.ForcedReflowTopScriptMs);
        urlResource.ForcedReflowTopFunction = insights.ForcedReflowTopFunction;
        urlResource.LongestStyleAndLayoutMs = LcpBreakdownInsight.RoundMs(insights.LongestStyleAndLayoutMs);
    }

    /// <summary>
    /// Stored in a List, so an update must replace the whole element, as AddFunctionTimes does.
    /// </summary>
    private readonly record struct FunctionForcedTime(string Script, string Function, int CharPosition, double Ms);
}
