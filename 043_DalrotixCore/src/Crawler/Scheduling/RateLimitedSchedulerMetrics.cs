/*
 * Thread-safe counters for a rate-limited scheduler. Each Record method bumps one counter with an
 * Interlocked call, and successes and failures also add their duration to a shared bag. GetSummary
 * builds an anonymous object from the counters, the mean of all recorded durations and a success
 * percentage.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Serilog;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Provides metrics and monitoring for rate-limited page scheduling.
/// </summary>
public sealed class RateLimitedSchedulerMetrics
{
    private long _pagesQueued;
    private long _pagesProcessed;
    private long _failures;
    private long _circuitBreakerSkips;
    private long _tokensRefilled;
    /// <summary>
    /// Gains one entry per RecordSuccess or RecordFailure and is never cleared, so GetSummary
    /// averages every duration since construction.
    /// </summary>
    private readonly ConcurrentBag<TimeSpan> _processingTimes = [];

    public RateLimitedSchedulerMetrics(ILogger logger)
    {
    }

    public void RecordPageQueued()
    {
        Interlocked.Increment(ref _pagesQueued);
    }

    public void RecordSuccess(TimeSpan processingTime)
    {
        Interlocked.Increment(ref _pagesProcessed);
        _processingTimes.Add(processingTime);
    }

    public void RecordFailure(TimeSpan processingTime)
    {
        Interlocked.Increment(ref _failures);
        _processingTimes.Add(processingTime);
    }

    public void RecordCircuitBreakerSkip()
    {
        Interlocked.Increment(ref _circuitBreakerSkips);
    }

    public void RecordTokensRefilled(int count)
    {
        Interlocked.Add(ref _tokensRefilled, count);
    }

    public object GetSummary()
    {
        var times = _processingTimes.ToArray();
        var avgProcessingTime = times.Length > 0 ? times.Average(t => t.TotalMilliseconds) : 0;

        // SuccessRate is processed divided by processed plus failures, times 100. For example, 3
        // successes and 1 failure give 75. With neither recorded it is 0 instead of a division by
        // zero.
        return new
        {
            PagesQueued = _pagesQueued,
            PagesProcessed = _pagesProcessed,
            Failures = _failures,
            CircuitBreakerSkips = _circuitBreakerSkips,
            TokensRefilled = _tokensRefilled,
            SuccessRate = _pagesProcessed + _failures > 0 ? (double)_pagesProcessed / (_pagesProcessed + _failures) * 100 : 0,
            AverageProcessingTimeMs = avgProcessingTime,
        };
    }
}
