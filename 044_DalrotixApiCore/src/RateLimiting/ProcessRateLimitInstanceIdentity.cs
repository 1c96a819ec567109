using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Fallback instance identity when the host does not bind one explicitly.
/// </summary>
public sealed class ProcessRateLimitInstanceIdentity : IRateLimitInstanceIdentity
{
	/// <inheritdoc />
	public string InstanceId { get; } = "instance";
}
