/*
 * Names a retry key, its target URI and whether it is internal.
 */
namespace Dalrotix.Core.Crawler.RateLimiting;

public sealed record RateLimitAttemptCandidate(
	RateLimitRetryKey Key,
	string Uri,
	bool IsInternal = true);
