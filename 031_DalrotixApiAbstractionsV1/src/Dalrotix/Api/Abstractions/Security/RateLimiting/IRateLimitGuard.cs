using Dalrotix.Api.Core.RateLimiting;

namespace Dalrotix.Api.Abstractions.Security.RateLimiting;

/// <summary>
/// Admits or rejects one request; an admitted lease is held until the request completes.
/// </summary>
public interface IRateLimitGuard
{
	ValueTask<RateLimitLease> AcquireAsync(RateLimitContext context, CancellationToken cancellationToken);
}
