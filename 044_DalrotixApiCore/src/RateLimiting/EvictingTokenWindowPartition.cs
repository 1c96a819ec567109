/*
 * Keeps one TokenWindowLimiter per string key, created on first use, and removes limiters idle for
 * at least the eviction interval. Each acquire first runs a throttled sweep, then gets the rule
 * and key from the context through the two selectors.
 */
using System.Collections.Concurrent;
using System.Threading.RateLimiting;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

internal sealed class EvictingTokenWindowPartition
{
	public int PartitionCount => _limiters.Count;

	public EvictingTokenWindowPartition(
		Func<RateLimitContext, RateLimitRule> ruleSelector,
		Func<RateLimitContext, string?> keySelector,
		TimeSpan queueTimeout,
		TimeSpan idleEvictionAfter,
		TimeProvider timeProvider)
	{
		_ruleSelector = ruleSelector ?? throw new ArgumentNullException(nameof(ruleSelector));
		_keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
		_queueTimeout = queueTimeout;
		_idleEvictionAfter = idleEvictionAfter;
		_timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
		// Starting the sweep clock here means the first sweep runs only after one full eviction
		// interval.
		_lastSweepTimestamp = timeProvider.GetTimestamp();
	}

	public ValueTask<TokenWindowAcquireResult> AcquireAsync(
		RateLimitContext context,
		CancellationToken cancellationToken)
	{
		SweepIdleThrottled();

		var rule = _ruleSelector(context);
		var key = _keySelector(context);

		// No limiter is created here, so unlimited or keyless requests never add partitions.
		if (!rule.HasRateLimit || key is null)
		{
			return ValueTask.FromResult(TokenWindowAcquireResult.Acquired());
		}

		// The rule is captured only when a key is first added, so a changed rule applies to that
		// key only after it is evicted and recreated.
		var limiter = _limiters.GetOrAdd(
			key,
			_ => new TokenWindowLimiter(rule, _queueTimeout, _timeProvider));

		return limiter.AcquireAsync(cancellationToken);
	}

	public void SweepIdle()
	{
		_lastSweepTimestamp = _timeProvider.GetTimestamp();

		foreach (var pair in _limiters)
		{
			if (pair.Value.IdleDuration < _idleEvictionAfter)
			{
				continue;
			}

			_ = _limiters.TryRemove(pair);
		}
	}

	private void SweepIdleThrottled()
	{
		var now = _timeProvider.GetTimestamp();

		// Sweeps run at most once per eviction interval, for example once per five minutes when
		// the interval is five minutes.
		if (_timeProvider.GetElapsedTime(_lastSweepTimestamp, now) < _idleEvictionAfter)
		{
			return;
		}

		SweepIdle();
	}

	private readonly ConcurrentDictionary<string, TokenWindowLimiter> _limiters =
		new(StringComparer.Ordinal);

	private readonly TimeSpan _idleEvictionAfter;

	private readonly Func<RateLimitContext, RateLimitRule> _ruleSelector;

	private readonly Func<RateLimitContext, string?> _keySelector;

	private readonly TimeSpan _queueTimeout;

	private readonly TimeProvider _timeProvider;

	private long _lastSweepTimestamp;
}
