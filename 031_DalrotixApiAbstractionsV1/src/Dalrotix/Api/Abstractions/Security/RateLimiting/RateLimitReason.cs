namespace Dalrotix.Api.Abstractions.Security.RateLimiting;

/// <summary>
/// Why the rate-limit guard refused a request, in the guard's dimension order.
/// </summary>
public enum RateLimitReason
{
	None,
	QuotaExceeded,
	InstanceConcurrency,
	InstanceRate,
	PrincipalRate,
	EndpointPolicy,
	ToolPolicy,
	QueueTimeout
}
