using Dalrotix.Api.Core.RateLimiting;

namespace Dalrotix.Api.Abstractions.Security.RateLimiting;

/// <summary>
/// Resolves the caller a request is charged to.
/// </summary>
public interface IRateLimitIdentityResolver
{
	ValueTask<RateLimitPrincipal> ResolveAsync(CancellationToken cancellationToken);
}
