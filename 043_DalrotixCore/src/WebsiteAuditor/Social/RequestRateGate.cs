namespace Dalrotix.Core.WebsiteAuditor.Social;
/// <summary>
/// Coordinates worker use of the optional urls-per-second setting without
/// exceeding it after multiple issues complete in the same instant.
/// </summary>
public sealed class RequestRateGate
{
    private readonly System.TimeProvider _clock;
    private readonly Func<DateTimeOffset, CancellationToken, bool> _waitUntil;
    private readonly TimeSpan _interval;
    private readonly Lock _lock = new();
    private DateTimeOffset _nextStart = DateTimeOffset.MinValue;

    /// <summary>
    /// Creates a gate from a positive configured requests-per-second limit.
    /// </summary>
    public RequestRateGate(
        int requestsPerSecond,
        TimeProvider? clock = null,
        Func<DateTimeOffset, CancellationToken, bool>? waitUntil = null)
    {
        // Non-positive rates are clamped to one per second, so the interval is never zero or
        // infinite. Example: 4 per second gives a 250 ms spacing.
        _interval = TimeSpan.FromSeconds(1d / Math.Max(1, requestsPerSecond));
        _clock = clock ?? TimeProvider.System;
        _waitUntil = waitUntil ?? WaitOnToken;
    }

    /// <summary>
    /// The reserved interval between request starts.
    /// </summary>
    public TimeSpan Interval => _interval;

    /// <summary>
    /// Waits until this caller's reserved request-start time has arrived.
    /// Cancellation wakes the same caller without blocking other workers.
    /// </summary>
    public bool WaitForSlot(CancellationToken cancellationToken)
    {
        DateTimeOffset due;

        // Reserving under the lock gives each caller a distinct start time. Three callers arriving
        // at the same instant get now, now+interval and now+2×interval, not the same slot.
        lock (_lock)
        {
            var now = _clock.GetUtcNow();
            // After an idle spell the next start is reset to now, so no burst of back-dated slots
            // builds up.
            due = _nextStart > now ? _nextStart : now;
            _nextStart = due + _interval;
        }

        // The slot stays reserved even when the wait is cancelled, so a cancelled caller never
        // lets another caller start early.
        if (!_waitUntil(due, cancellationToken))
        {
            return false;
        }

        return !cancellationToken.IsCancellationRequested;
    }

    private bool WaitOnToken(DateTimeOffset until, CancellationToken cancellationToken)
    {
        var delay = until - _clock.GetUtcNow();
        // WaitOne returns true when the token fires, so the result is false only on cancellation.
        // A due time already in the past returns at once.
        return delay <= TimeSpan.Zero || !cancellationToken.WaitHandle.WaitOne(delay);
    }
}
