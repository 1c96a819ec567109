/*
 * Immutable outcome of rate-limit handling for one retry key, with attempt and failure counts and
 * optional times.
 */
using System;

namespace Dalrotix.Core.Crawler.RateLimiting;

public sealed record RateLimitOutcomeReport(
    RateLimitOutcomeDisposition Disposition,
    RateLimitRetryKey Key,
    int AttemptCount,
    int Internal429Count,
    int TransportFailureCount,
    DateTimeOffset? NotBeforeUtc,
    DateTimeOffset? FirstObservedUtc)
{
    /// <summary>
    /// Ignored keys get zero counts and null times.
    /// </summary>
    public static RateLimitOutcomeReport IgnoredFor(RateLimitRetryKey key)
        => new(RateLimitOutcomeDisposition.Ignored, key, 0, 0, 0, null, null);
}
