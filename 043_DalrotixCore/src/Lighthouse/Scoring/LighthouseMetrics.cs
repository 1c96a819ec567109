using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.Lighthouse.Insights;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Scoring;

#pragma warning disable CA1034 // tuple-like record structs are nested
/// <summary>
/// Computes Lighthouse's first contentful paint, time to interactive and
/// total blocking time from the captured page timings.
/// </summary>
public static class LighthouseMetrics
{
    // Interactive needs a 5 s quiet window with at most two in-flight
    // requests; long tasks block beyond 50 ms.
    internal const double RequiredQuietWindowMs = 5000d;
    /// <summary>
    /// More than two concurrent requests breaks network quiet.
    /// </summary>
    internal const int AllowedConcurrentRequests = 2;
    internal const double BlockingTimeThresholdMs = 50d;

    /// <summary>
    /// Writes the FCP, TTI and TBT values into
    /// <paramref name="result" />. TTI and TBT stay empty without an FCP or
    /// when no quiet period is found.
    /// </summary>
    public static void Bind(
        PerformanceInsightsResult result,
        MetricsTimingRecord metrics,
        IReadOnlyCollection<NetworkRequestRecord> requests,
        NetworkRequestRecord? documentRequest)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (metrics is null)
        {
            return;
        }

        result.MetricsRead = true;
        // A zero or negative FCP is treated as missing rather than stored.
        result.FirstContentfulPaintMs = metrics.FirstContentfulPaint is > 0d ? metrics.FirstContentfulPaint.Value : null;
        // TTI and TBT are reset first so a rerun never leaves stale values when it returns early.
        result.TimeToInteractiveMs = null;
        result.TotalBlockingTimeMs = null;

        if (result.FirstContentfulPaintMs is not { } firstContentfulPaintMs)
        {
            // No FCP makes both TTI and TBT skipped audits.
            return;
        }

        var longTasks = LongTasks(metrics.LongTasks);
        var interactiveTimeMs = Interactive(
            longTasks,
            NetworkWindows(metrics, requests, documentRequest),
            firstContentfulPaintMs,
            metrics.DomContentLoaded,
            ObservationEnd(metrics));
        if (interactiveTimeMs is not { } interactiveMs)
        {
            return;
        }

        result.TimeToInteractiveMs = interactiveMs;
        // TBT is measured only between FCP and TTI, e.g. a 120 ms task inside that range adds 70
        // ms.
        result.TotalBlockingTimeMs = SumOfBlockingTime(longTasks, firstContentfulPaintMs, interactiveMs);
    }

    /// <summary>
    /// Writes the rounded metric values onto the URL resource.
    /// </summary>
    internal static void Write(CrawledPage crawledPage, UrlResource urlResource)
    {
        var insights = crawledPage.PerformanceInsights;
        // Without metrics having been read, existing column values are left untouched.
        if (insights is null || !insights.MetricsRead)
        {
            return;
        }

        urlResource.FirstContentfulPaint = Round(insights.FirstContentfulPaintMs);
        urlResource.TimeToInteractive = Round(insights.TimeToInteractiveMs);
        urlResource.TotalBlockingTime = Round(insights.TotalBlockingTimeMs);
    }

    /// <summary>
    /// End of the observed timeline: the trace end, or unbounded once the
    /// page is marked as loaded.
    /// </summary>
    internal static double ObservationEnd(MetricsTimingRecord metrics)
    {
        // A loaded page leaves the timeline open, so the final quiet periods run to infinity.
        return !metrics.Loaded ? metrics.TraceEnd : double.PositiveInfinity;
    }

    private static double? Round(double? value)
    {
        // Midpoints round away from zero: 1234.5 ms becomes 1235.
        return value is { } v ? Math.Round(v, 0, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>
    /// Lighthouse getBlockingTime: tasks with duration &lt; 50 ms are not
    /// blocking.
    /// </summary>
    internal static List<TimePeriod> LongTasks(
        IReadOnlyList<LongTaskRecord>? tasks)
    {
        var created = new List<TimePeriod>(tasks?.Count ?? 0);
        foreach (var task in tasks ?? Array.Empty<LongTaskRecord>())
        {
            // A task of exactly 50 ms is kept; its blocking time is still zero.
            if (task is not null && task.Duration >= BlockingTimeThresholdMs)
            {
                created.Add(new TimePeriod(task.StartTime, task.StartTime + task.Duration));
            }
        }

        // Order ascending by start time.
        created.Sort((a, b) => a.Start.CompareTo(b.Start));
        return created;
    }

    /// <summary>
    /// Document request window (0 to the document end), one window per
    /// successful GET network request from the CDP capture, plus the
    /// performance-timeline request windows that end after the CDP requests.
    /// </summary>
    internal static List<TimePeriod> NetworkWindows(
        MetricsTimingRecord metrics,
        IReadOnlyCollection<NetworkRequestRecord>? requests,
        NetworkRequestRecord? documentRequest = null)
    {
        // A URL counts as audit-relevant when any request for it is a
        // successful GET.
        Dictionary<string, bool>? auditRelevantByName = null;
        if (requests is not null && requests.Count > 0)
        {
            auditRelevantByName = new Dictionary<string, bool>(
                requests.Count,
                StringComparer.Ordinal);

            foreach (var request in requests)
            {
                var name = request?.Url;
                if (name is null)
                {
                    continue;
                }

                // A request with no method or no status still counts, so incomplete capture
                // records are not excluded.
                var isAuditRelevant = (request!.Method is null
                    || string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                    && request.LoadingFailedUtc is null
                    && (request.StatusCode is null || request.StatusCode.Value < 400);

                // Duplicate URLs are ORed: one successful GET makes the URL relevant even if
                // others failed.
                auditRelevantByName[name] = isAuditRelevant
                    || (auditRelevantByName.TryGetValue(name, out var existing) && existing);
            }
        }

        var windows = new List<TimePeriod>(
            Math.Max(requests?.Count ?? 0, metrics.Requests?.Count ?? 0) + 1);

        // The document window always starts at 0, so the network is busy from navigation start
        // until the document ends.
        if (metrics.DocumentEnd is { } documentEnd && documentEnd > 0)
        {
            windows.Add(new TimePeriod(0, documentEnd));
        }

        var documentRequestStartMs = AddCdpWindows(windows, requests, documentRequest);

        // Performance-timeline request windows, skipping failed, beacon and
        // non-network requests.
        foreach (var record in metrics.Requests ?? new List<RequestWindowRecord?>())
        {
            // Windows that end before they start, or with a 4xx/5xx status, are dropped.
            if (record is null || record.ResponseEnd < record.StartTime || record.ResponseStatus >= 400)
            {
                continue;
            }

            if (string.Equals(record.InitiatorType, "beacon", StringComparison.Ordinal) || IsNonNetwork(record.Name))
            {
                continue;
            }

            var name = record.Name;

            bool isAuditRelevant;
            if (name is not null
                && auditRelevantByName is not null
                && auditRelevantByName.TryGetValue(name, out var auditRelevant))
            {
                isAuditRelevant = auditRelevant;
            }
            else
            {
                isAuditRelevant = true; // unknown or unmatched requests are kept (fail-open)
            }

            if (!isAuditRelevant)
            {
                continue;
            }

            // Timeline requests ending before the latest CDP request end are assumed already
            // covered by a CDP window; with no CDP data the bound is negative infinity and nothing
            // is skipped.
            if (record.ResponseEnd <= documentRequestStartMs)
            {
                continue;
            }

            windows.Add(new TimePeriod(record.StartTime, record.ResponseEnd));
        }

        return windows;
    }

    /// <summary>
    /// Adds a window per successful GET network request relative to the
    /// document request's send time and returns the latest request end in
    /// milliseconds.
    /// </summary>
    private static double AddCdpWindows(
        List<TimePeriod> windows,
        IReadOnlyCollection<NetworkRequestRecord>? requests,
        NetworkRequestRecord? documentRequest)
    {
        // Without a document send timestamp no CDP time can be made relative, so no windows are
        // added.
        if (requests is null || requests.Count == 0 || documentRequest?.RequestWillBeSentTimestamp is not { } m)
        {
            return double.NegativeInfinity;
        }

        var validResourceLoaded = false;
        var processedNavigationResourceEnd = double.NegativeInfinity;
        foreach (var request in requests)
        {
            if (request is null || ReferenceEquals(request, documentRequest)
                || request.RequestWillBeSentTimestamp is not { } sentAt)
            {
                continue;
            }

            validResourceLoaded = true;
            // The returned end includes failed and non-GET requests too, since they are counted
            // before filtering; an unfinished request contributes its send time.
            processedNavigationResourceEnd = Math.Max(
                processedNavigationResourceEnd,
                ((request.LoadingFinishedTimestamp ?? sentAt) - m) * 1000);

            if (request.LoadingFinishedTimestamp is not { } c
                || request.LoadingFailedUtc is not null
                || (request.Method is not null && !string.Equals(request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                || (request.StatusCode is not null && request.StatusCode.Value >= 400)
                || IsNonNetwork(request.Url))
            {
                continue;
            }

            // Start at the request time when it is known and headers were
            // not marked missing, else at the send time.
            var endTime = request.RequestTime is { } requestTime && requestTime > 0
                && request.ReceiveHeadersEnd != -1
                ? requestTime
                : sentAt;
            // CDP timestamps are in seconds: a request 0.25 s after the document send starts at
            // 250 ms.
            var queryStartTime = (endTime - m) * 1000;

            // The end is clamped to the start so a window is never negative.
            windows.Add(new TimePeriod(queryStartTime, Math.Max(queryStartTime, (c - m) * 1000)));
        }

        return validResourceLoaded ? processedNavigationResourceEnd : double.NegativeInfinity;
    }

    private static bool IsNonNetwork(string? url)
    {
        if (url is null)
        {
            return false;
        }

        var schemeEnd = url.IndexOf(':', StringComparison.Ordinal);
        // A URL with no colon, or a leading colon, has an empty scheme and is treated as network.
        var scheme = (schemeEnd > 0 ? url[..schemeEnd] : string.Empty).ToLowerInvariant();

        return scheme switch
        {
            "blob" or "data" or "file" or "intent" or "filesystem" or "chrome-extension" or "ws" or "wss" => true,
            _ => false,
        };
    }

    /// <summary>
    /// Time to interactive: the latest of the quiet period start, the first
    /// contentful paint and DOMContentLoaded; empty without DOMContentLoaded
    /// or a quiet period.
    /// </summary>
    internal static double? Interactive(
        IReadOnlyList<TimePeriod> longTasks,
        IReadOnlyList<TimePeriod> requests,
        double firstContentfulPaint,
        double? domContentLoaded,
        double traceEnd)
    {
        // Zero or missing DOMContentLoaded means no TTI.
        if (domContentLoaded is not ({ } domContentLoadedMs and > 0.0))
        {
            return null;
        }

        if (FindOverlappingCpuQuietPeriod(longTasks, requests, firstContentfulPaint, traceEnd)
            is not { } quietPeriod)
        {
            return null;
        }

        // TTI is never earlier than FCP or DOMContentLoaded, e.g. quiet at 3000, FCP 3500, DCL
        // 4000 gives 4000.
        return Math.Max(Math.Max(quietPeriod.Start, firstContentfulPaint), domContentLoadedMs);
    }

    /// <summary>
    /// Finds the first CPU quiet period that overlaps a network quiet period
    /// by at least the required quiet window, considering only periods that
    /// end after the first contentful paint plus that window.
    /// </summary>
    internal static TimePeriod? FindOverlappingCpuQuietPeriod(
        IReadOnlyList<TimePeriod> longTasks,
        IReadOnlyList<TimePeriod> requests,
        double firstContentfulPaint,
        double traceEnd)
    {
        // Only periods of at least 5 s that end more than 5 s after FCP can hold an interactive
        // window.
        var networkQuietPeriods = NetworkQuietPeriods(requests, traceEnd)
            .Where(period => period.End > firstContentfulPaint + RequiredQuietWindowMs
                && period.End - period.Start >= RequiredQuietWindowMs)
            .ToList();

        var cpuQuietPeriods = CpuQuietPeriods(longTasks, traceEnd)
            .Where(period => period.End > firstContentfulPaint + RequiredQuietWindowMs
                && period.End - period.Start >= RequiredQuietWindowMs)
            .ToList();

        // Both lists are start-sorted: advance whichever period starts first.
        var cpuIndex = 0;
        var networkIndex = 0;
        while (cpuIndex < cpuQuietPeriods.Count && networkIndex < networkQuietPeriods.Count)
        {
            var cpu = cpuQuietPeriods[cpuIndex];
            var network = networkQuietPeriods[networkIndex];

            // Whichever period starts later must leave 5 s of overlap before the other ends; the
            // CPU period is returned either way.
            if (cpu.Start < network.Start)
            {
                if (cpu.End >= network.Start + RequiredQuietWindowMs)
                {
                    return cpu;
                }

                cpuIndex++;
            }
            else
            {
                if (network.End >= cpu.Start + RequiredQuietWindowMs)
                {
                    return cpu;
                }

                networkIndex++;
            }
        }

        return null;
    }

    /// <summary>
    /// CPU quiet periods: before the first long task, between consecutive
    /// long tasks, and after the last long task up to the trace end.
    /// </summary>
    internal static List<TimePeriod> CpuQuietPeriods(
        IReadOnlyList<TimePeriod> longTasks,
        double traceEnd)
    {
        if (longTasks.Count == 0)
        {
            // Without long tasks the CPU is quiet until the trace end.
            return [new(double.NegativeInfinity, traceEnd)];
        }

        // Relies on the long tasks being start-sorted, as LongTasks returns them.
        var cpuQuietPeriods = new List<TimePeriod>(longTasks.Count + 1)
        {
            new(double.NegativeInfinity, longTasks[0].Start),
        };

        for (var n = 0; n < longTasks.Count; n++)
        {
            var end = n == longTasks.Count - 1
                ? traceEnd
                : longTasks[n + 1].Start;

            cpuQuietPeriods.Add(new(longTasks[n].End, end));
        }

        return cpuQuietPeriods;
    }

    /// <summary>
    /// Network quiet periods: spans in which no more than the allowed number
    /// of requests are in flight, up to the trace end.
    /// </summary>
    internal static List<TimePeriod> NetworkQuietPeriods(
        IReadOnlyList<TimePeriod> requests,
        double traceEnd)
    {
        // Events after the trace end are dropped, so a request still open at the end keeps the
        // network busy.
        var times = new List<(double Time, bool IsStart)>(requests.Count * 2);
        foreach (var request in requests)
        {
            if (request.Start <= traceEnd)
            {
                times.Add((request.Start, true));
            }

            if (request.End <= traceEnd)
            {
                times.Add((request.End, false));
            }
        }

        // OrderBy is stable, so at equal times a start added before an end is processed first.
        var sortedTimes = times
            .OrderBy(t => t.Time)
            .ToList();

        var concurrentRequests = 0;
        var quietPeriodStart = double.NegativeInfinity;
        var quietPeriods = new List<TimePeriod>();
        foreach (var (time, isStart) in sortedTimes)
        {
            if (isStart)
            {
                // Reaching a third concurrent request closes the current quiet period at this
                // time.
                if (concurrentRequests == AllowedConcurrentRequests)
                {
                    quietPeriods.Add(new(quietPeriodStart, time));
                }

                concurrentRequests++;
                continue;
            }

            concurrentRequests--;
            // Dropping back to two in-flight requests opens a new quiet period.
            if (concurrentRequests == AllowedConcurrentRequests)
            {
                quietPeriodStart = time;
            }
        }

        if (concurrentRequests <= AllowedConcurrentRequests)
        {
            // With nothing open at the end, the last quiet period runs to the trace end; the
            // initial period starts at negative infinity.
            quietPeriods.Add(new(quietPeriodStart, traceEnd));
        }

        quietPeriods.RemoveAll(p => p.Start == p.End); // drop empty periods
        return quietPeriods;
    }

    /// <summary>
    /// Sums the part beyond 50 ms of each long task's overlap with the
    /// given range.
    /// </summary>
    internal static double SumOfBlockingTime(
        IReadOnlyList<TimePeriod> tasks,
        double start,
        double end)
    {
        if (end <= start)
        {
            return 0;
        }

        var totalBlockingTime = 0.0;

        foreach (var longTask in tasks)
        {
            // Tasks shorter than 50 ms or entirely outside the range add nothing.
            if (longTask.End - longTask.Start < BlockingTimeThresholdMs
                || longTask.End < start
                || longTask.Start > end)
            {
                continue;
            }

            // Only the clipped part counts: a 200 ms task starting 100 ms before the range
            // contributes 100 - 50 = 50 ms.
            var overlap = Math.Min(longTask.End, end) - Math.Max(longTask.Start, start);
            if (overlap >= BlockingTimeThresholdMs)
            {
                totalBlockingTime += overlap - BlockingTimeThresholdMs;
            }
        }

        return totalBlockingTime;
    }

    internal readonly record struct TimePeriod(double Start, double End);
}
