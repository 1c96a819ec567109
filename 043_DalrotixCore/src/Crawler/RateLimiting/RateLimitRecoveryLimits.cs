namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Configured crawl limits that recovery ramps back towards.
/// Concurrency is at least one; a missing or non-positive rate means no rate limit.
/// </summary>
public sealed record RateLimitRecoveryLimits(int ConfiguredConcurrency, double? ConfiguredRate)
{
    /// <summary>
    /// Values below one become one, so recovery never ramps towards zero workers.
    /// </summary>
    public int ConfiguredConcurrency { get; } = ConfiguredConcurrency >= 1 ? ConfiguredConcurrency : 1;

    public double? ConfiguredRate { get; } = ConfiguredRate is > 0d ? ConfiguredRate : null;

    /// <summary>
    /// With no rate limit the concurrency stands in as the ramp target; concurrency 4 and no rate
    /// gives a target of 4.0.
    /// </summary>
    public double RampRateTarget => ConfiguredRate ?? ConfiguredConcurrency;
}
