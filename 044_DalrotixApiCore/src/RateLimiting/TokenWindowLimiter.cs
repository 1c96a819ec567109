/*
 * Admits requests against a per-window rate with fractional token refill, bounded queuing and a
 * retry hint on refusal. AcquireAsync takes a token under the lock or reserves a queue slot, then
 * hands off to WaitForTokenAsync, which polls until a token appears or the queue timeout passes.
 * Replenish runs before every read of the token count, and EstimateRetryAfter turns the shortfall
 * into a wait. After construction, the counters and timestamps are touched only while holding
 * _gate.
 */
using System.Threading.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Separates an immediate refusal because the queue is full from a queued wait that ran out of
/// time. Both carry the estimated retry delay.
/// </summary>
internal readonly struct TokenWindowAcquireResult
{
    private TokenWindowAcquireResult(bool isAcquired, bool isTimeout, TimeSpan? retryAfter)
    {
        IsAcquired = isAcquired;
        IsTimeout = isTimeout;
        RetryAfter = retryAfter;
    }

    public bool IsAcquired { get; }

    public bool IsTimeout { get; }

    public TimeSpan? RetryAfter { get; }

    public static TokenWindowAcquireResult Acquired() => new(isAcquired: true, isTimeout: false, default);

    public static TokenWindowAcquireResult Rejected(TimeSpan retryAfter) => new(isAcquired: false, isTimeout: false, retryAfter);

    public static TokenWindowAcquireResult TimedOut(TimeSpan retryAfter) => new(isAcquired: false, isTimeout: true, retryAfter);
}

// A token bucket refilled continuously across the window; queued callers poll for a token until their queue timeout elapses.
internal sealed class TokenWindowLimiter
{
    private const double QueuePollMilliseconds = 15d;

    private readonly int _permitsPerWindow;
    private readonly TimeSpan _window;
    private readonly int _queueLimit;
    private readonly TimeSpan _queueTimeout;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _gate = new();
    private double _availableTokens;
    private long _lastReplenishTimestamp;
    private long _lastAcquireTimestamp;
    private int _queuedWaiters;

    public TokenWindowLimiter(RateLimitRule rule, TimeSpan queueTimeout, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(timeProvider);

        if (!rule.HasRateLimit)
        {
            throw new ArgumentException("A token-window limiter requires a rule with a positive rate limit.", nameof(rule));
        }

        this._permitsPerWindow = rule.PermitsPerWindow;
        this._window = rule.Window;
        // A negative queue limit is treated as 0, so no caller ever waits.
        this._queueLimit = Math.Max(0, rule.QueueLimit);
        this._queueTimeout = queueTimeout;
        this._timeProvider = timeProvider;
        // The bucket starts full, so a burst of PermitsPerWindow requests gets through at once.
        this._availableTokens = rule.PermitsPerWindow;
        this._lastReplenishTimestamp = timeProvider.GetTimestamp();
        this._lastAcquireTimestamp = this._lastReplenishTimestamp;
    }

    public TimeSpan IdleDuration
    {
        get
        {
            lock (_gate)
            {
                Replenish();
                // Reports zero while any token is still missing. Only a full bucket counts as
                // idle, measured from the latest acquire attempt.
                return _availableTokens < _permitsPerWindow
                    ? TimeSpan.Zero
                    : _timeProvider.GetElapsedTime(_lastAcquireTimestamp);
            }
        }
    }

    public async ValueTask<TokenWindowAcquireResult> AcquireAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            Replenish();
            // This is set even when the attempt is refused, so rejected traffic also resets the
            // idle time.
            _lastAcquireTimestamp = _timeProvider.GetTimestamp();

            if (_availableTokens >= 1)
            {
                _availableTokens -= 1;
                return TokenWindowAcquireResult.Acquired();
            }

            // A zero queue limit prohibits waiting: reject now rather than wait for a future token.
            if (_queuedWaiters >= _queueLimit)
            {
                return TokenWindowAcquireResult.Rejected(EstimateRetryAfter());
            }

            _queuedWaiters++;
        }

        // The finally block releases the queue slot on every exit, including cancellation thrown
        // from the delay.
        try
        {
            return await WaitForTokenAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                _queuedWaiters--;
            }
        }
    }

    private async ValueTask<TokenWindowAcquireResult> WaitForTokenAsync(CancellationToken cancellationToken)
    {
        var queuedAt = _timeProvider.GetTimestamp();

        while (true)
        {
            lock (_gate)
            {
                Replenish();

                // Queued waiters have no priority here, so a new caller entering AcquireAsync can
                // take a refilled token first.
                if (_availableTokens >= 1)
                {
                    _availableTokens -= 1;
                    _lastAcquireTimestamp = _timeProvider.GetTimestamp();
                    return TokenWindowAcquireResult.Acquired();
                }

                // A zero queue timeout still makes one attempt to get a token before timing out.
                if (_timeProvider.GetElapsedTime(queuedAt) >= _queueTimeout)
                {
                    return TokenWindowAcquireResult.TimedOut(EstimateRetryAfter());
                }
            }

            // The delay runs through the injected TimeProvider, so polling keeps in step with that
            // clock.
            await Task.Delay(TimeSpan.FromMilliseconds(QueuePollMilliseconds), this._timeProvider, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private void Replenish()
    {
        var now = _timeProvider.GetTimestamp();
        var elapsed = _timeProvider.GetElapsedTime(_lastReplenishTimestamp, now);

        if (elapsed <= TimeSpan.Zero)
        {
            return;
        }

        // For 10 permits per 60-second window, 3 seconds elapsed adds 3 / 60 × 10 = 0.5 tokens,
        // and the total is capped at 10.
        var tokensToAdd = elapsed.TotalSeconds / _window.TotalSeconds * _permitsPerWindow;

        if (tokensToAdd <= 0)
        {
            return;
        }

        _availableTokens = Math.Min(_permitsPerWindow, _availableTokens + tokensToAdd);
        _lastReplenishTimestamp = now;
    }

    private TimeSpan EstimateRetryAfter()
    {
        // In that window, 0.25 tokens left means 0.75 tokens are missing at 6 seconds each, which
        // gives a 4.5-second hint. A full token or more gives zero.
        var missingTokens = Math.Max(1 - _availableTokens, 0);
        if (missingTokens <= 0)
        {
            return TimeSpan.Zero;
        }

        var secondsPerToken = _window.TotalSeconds / _permitsPerWindow;
        return TimeSpan.FromSeconds(Math.Max(missingTokens * secondsPerToken, 0));
    }
}
