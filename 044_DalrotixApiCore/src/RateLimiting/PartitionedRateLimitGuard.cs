/*
 * Decides whether a call may proceed by checking, in order, a per-principal quota, a per-instance
 * concurrency limit, and token-window rates keyed by instance, principal subject and target. Each
 * rule comes from the tier-specific config for the caller's principal tier. The first failing
 * dimension produces a rejected lease with a reason and an optional retry delay. A successful
 * result holds only the concurrency permit, which the caller must dispose to free the slot.
 */
using System.Threading.RateLimiting;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Partitioned rate-limit guard. Dimension order is quota → instance concurrency → instance rate → principal rate → target rate.
/// </summary>
public sealed class PartitionedRateLimitGuard : IRateLimitGuard, IAsyncDisposable, IDisposable
{
	public PartitionedRateLimitGuard(
		TieredRateLimiterConfig config,
		TimeProvider timeProvider,
		IQuotaStore? quotaStore = null)
	{
		_config = config ?? throw new ArgumentNullException(nameof(config));
		_timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
		_quotaStore = quotaStore;

		// Concurrency is partitioned by instance id; each partition's limiter is built from the
		// tier rule of the first context that reaches that key.
		_instanceConcurrency = PartitionedRateLimiter.Create<RateLimitContext, string>(
			CreateInstanceConcurrencyPartition);

		_instanceRate = new EvictingTokenWindowPartition(
			context => RuleFor(context).InstanceRate,
			context => context.InstanceId,
			QueueAcquireTimeout,
			PartitionIdleEvictionAfter,
			timeProvider);

		_principalRate = new EvictingTokenWindowPartition(
			context => RuleFor(context).PrincipalRate,
			context => context.Principal?.SubjectId,
			QueueAcquireTimeout,
			PartitionIdleEvictionAfter,
			timeProvider);

		// Empty or null targets map to a null key, as opposed to a partition named by the empty
		// string.
		_targetRate = new EvictingTokenWindowPartition(
			TargetRule,
			context => string.IsNullOrEmpty(context.Target) ? null : context.Target,
			QueueAcquireTimeout,
			PartitionIdleEvictionAfter,
			timeProvider);
	}

	public async ValueTask<RateLimitLease> AcquireAsync(
		RateLimitContext context,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(context);
		cancellationToken.ThrowIfCancellationRequested();

		// Quota runs before any limiter so an over-quota caller never occupies a concurrency slot.
		var quotaRejection = await CheckQuotaAsync(context, cancellationToken).ConfigureAwait(false);

		if (quotaRejection is not null)
		{
			return quotaRejection;
		}

		var concurrencyLease = await _instanceConcurrency.AcquireAsync(context, 1, cancellationToken)
			.ConfigureAwait(false);

		if (!concurrencyLease.IsAcquired)
		{
			// A rejected concurrency lease is disposed right away and only used to read its
			// metadata.
			concurrencyLease.Dispose();

			return RateLimitLease.Rejected(
				RateLimitReason.InstanceConcurrency,
				RetryAfter(concurrencyLease, ConcurrencyRetryAfter));
		}

		try
		{
			var instanceRate = await _instanceRate.AcquireAsync(context, cancellationToken).ConfigureAwait(false);

			if (!instanceRate.IsAcquired)
			{
				// Each rate rejection must release the concurrency permit already taken, or that
				// slot would stay occupied.
				concurrencyLease.Dispose();

				return Reject(instanceRate, RateLimitReason.InstanceRate);
			}

			var principalRate = await _principalRate.AcquireAsync(context, cancellationToken).ConfigureAwait(false);

			if (!principalRate.IsAcquired)
			{
				concurrencyLease.Dispose();

				return Reject(principalRate, RateLimitReason.PrincipalRate);
			}

			var targetRate = await _targetRate.AcquireAsync(context, cancellationToken).ConfigureAwait(false);

			if (!targetRate.IsAcquired)
			{
				concurrencyLease.Dispose();

				return Reject(targetRate, TargetReason(context));
			}

			// Rate results are not kept; only the concurrency permit travels with the returned
			// lease.
			return RateLimitLease.AcquiredWith([concurrencyLease]);
		}
		catch
		{
			concurrencyLease.Dispose();
			throw;
		}
	}

	public void Dispose()
	{
		_instanceConcurrency.Dispose();
	}

	public ValueTask DisposeAsync()
	{
		return _instanceConcurrency.DisposeAsync();
	}

	private RateLimiterConfig RuleFor(RateLimitContext context)
	{
		return _config.ForTier(context.Principal?.Tier);
	}

	private RateLimitRule TargetRule(RateLimitContext context)
	{
		var policies = context.Transport == RateLimitTransport.Api
			? RuleFor(context).EndpointRules
			: RuleFor(context).ToolRules;

		// A target with no configured rule falls back to RateLimitRule.None.
		return policies.TryGetValue(context.Target, out var rule) ? rule : RateLimitRule.None;
	}

	private static RateLimitReason TargetReason(RateLimitContext context)
	{
		return context.Transport == RateLimitTransport.Api
			? RateLimitReason.EndpointPolicy
			: RateLimitReason.ToolPolicy;
	}

	private static RateLimitLease Reject(TokenWindowAcquireResult result, RateLimitReason dimensionReason)
	{
		// A queue timeout overrides the dimension's own reason, so callers can tell waiting too
		// long from exceeding the rule.
		var reason = result.IsTimeout ? RateLimitReason.QueueTimeout : dimensionReason;

		return RateLimitLease.Rejected(reason, result.RetryAfter);
	}

	private RateLimitPartition<string> CreateInstanceConcurrencyPartition(RateLimitContext context)
	{
		var rule = RuleFor(context).InstanceConcurrency;

		if (!rule.HasConcurrencyLimit)
		{
			// Every instance without a concurrency limit shares one no-op partition under a fixed
			// key.
			return RateLimitPartition.GetNoLimiter(NoLimiterKey);
		}

		return RateLimitPartition.GetConcurrencyLimiter(
			context.InstanceId,
			_ => new System.Threading.RateLimiting.ConcurrencyLimiterOptions
			{
				PermitLimit = rule.MaxConcurrency,
				QueueLimit = rule.QueueLimit,
				QueueProcessingOrder = QueueProcessingOrder.OldestFirst
			});
	}

	private static TimeSpan? RetryAfter(System.Threading.RateLimiting.RateLimitLease lease, TimeSpan? fallback)
	{
		// When the lease carries no RetryAfter metadata the fixed one-second fallback is returned.
		if (!lease.TryGetMetadata(MetadataName.RetryAfter, out TimeSpan retryAfter))
		{
			return fallback;
		}

		return retryAfter;
	}

	private async ValueTask<RateLimitLease?> CheckQuotaAsync(
		RateLimitContext context,
		CancellationToken cancellationToken)
	{
		// Quota is skipped without a store or principal, and a zero or negative allowance means
		// unlimited.
		if (_quotaStore is null || context.Principal is not { } principal)
		{
			return null;
		}

		var allowance = RuleFor(context).QuotaPerPeriod;

		if (allowance <= 0)
		{
			return null;
		}

		var usage = await _quotaStore
			.CountCallAsync(principal.SubjectId, principal.PeriodStart, allowance, cancellationToken)
			.ConfigureAwait(false);

		if (!usage.IsExceeded)
		{
			return null;
		}

		return RateLimitLease.Rejected(
			RateLimitReason.QuotaExceeded,
			TimeUntilPeriodReset(principal.PeriodStart));
	}

	private TimeSpan TimeUntilPeriodReset(DateTimeOffset periodStart)
	{
		// The period is one calendar month from its start. If 20 days of a 30-day month have
		// passed, about 10 days remain. A past reset clamps to zero.
		var reset = periodStart.AddMonths(1) - _timeProvider.GetUtcNow();

		return reset > TimeSpan.Zero ? reset : TimeSpan.Zero;
	}

	private static readonly TimeSpan ConcurrencyRetryAfter = TimeSpan.FromSeconds(1);

	/// <summary>
	/// Idle token-window partitions are dropped after five minutes.
	/// </summary>
	private static readonly TimeSpan PartitionIdleEvictionAfter = TimeSpan.FromMinutes(5);

	/// <summary>
	/// A caller queued on a token window waits up to ten seconds before getting a QueueTimeout
	/// rejection.
	/// </summary>
	private static readonly TimeSpan QueueAcquireTimeout = TimeSpan.FromSeconds(10);

	private const string NoLimiterKey = "__none__";

	private readonly TieredRateLimiterConfig _config;

	private readonly PartitionedRateLimiter<RateLimitContext> _instanceConcurrency;

	private readonly EvictingTokenWindowPartition _instanceRate;

	private readonly EvictingTokenWindowPartition _principalRate;

	private readonly IQuotaStore? _quotaStore;

	private readonly EvictingTokenWindowPartition _targetRate;

	private readonly TimeProvider _timeProvider;
}
