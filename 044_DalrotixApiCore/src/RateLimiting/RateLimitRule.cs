namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// One admission limit. A positive <see cref="MaxConcurrency"/> bounds in-flight requests; a positive <see cref="PermitsPerWindow"/> over a positive <see cref="Window"/> bounds requests per window. A rule with neither is unlimited.
/// </summary>
/// <param name="PermitsPerWindow">The request cap per window.</param>
/// <param name="Window">The rate window.</param>
/// <param name="MaxConcurrency">The active-request cap; 0 or less for no concurrency bound.</param>
/// <param name="QueueLimit">The queued permits a limiter holds before rejecting.</param>
public sealed record RateLimitRule(
    int PermitsPerWindow,
    TimeSpan Window,
    int MaxConcurrency,
    int QueueLimit)
{
    /// <summary>
    /// A rule that imposes no limit.
    /// </summary>
    public static RateLimitRule None { get; } = new(0, TimeSpan.Zero, 0, 0);

    /// <summary>
    /// Whether a concurrency bound (a positive <see cref="MaxConcurrency"/>) is configured.
    /// </summary>
    public bool HasConcurrencyLimit => MaxConcurrency > 0;

    /// <summary>
    /// Whether a request-rate bound (a positive <see cref="PermitsPerWindow"/> over a positive <see cref="Window"/>) is configured.
    /// </summary>
    public bool HasRateLimit => PermitsPerWindow > 0 && Window > TimeSpan.Zero;

    /// <summary>
    /// Whether either an active-request cap or fixed request rate is configured.
    /// </summary>
    public bool IsLimited => HasConcurrencyLimit || HasRateLimit;
}
