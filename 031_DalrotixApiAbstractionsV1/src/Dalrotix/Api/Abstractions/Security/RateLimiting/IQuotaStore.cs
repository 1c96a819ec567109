using Dalrotix.Api.Core.RateLimiting;

namespace Dalrotix.Api.Abstractions.Security.RateLimiting;

/// <summary>
/// Records one quota-metered call for a subject's period and reports the count against the allowance.
/// </summary>
public interface IQuotaStore
{
	ValueTask<QuotaUsageResult> CountCallAsync(
		string subjectId,
		DateTimeOffset periodStart,
		long allowance,
		CancellationToken cancellationToken);
}
