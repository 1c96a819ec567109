namespace Dalrotix.Api.Abstractions.Security.RateLimiting;

/// <summary>
/// Subscription tier a rate-limit principal is charged under; selects the tier's limits.
/// </summary>
public enum ApiRateLimitTier
{
	Free,
	Standard,
	Pro,
	Agency
}
