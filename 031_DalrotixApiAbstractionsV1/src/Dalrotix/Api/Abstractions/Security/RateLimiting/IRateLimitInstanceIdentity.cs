namespace Dalrotix.Api.Abstractions.Security.RateLimiting;

/// <summary>
/// Identifies this process for the per-instance rate-limit dimensions.
/// </summary>
public interface IRateLimitInstanceIdentity
{
	string InstanceId { get; }
}
