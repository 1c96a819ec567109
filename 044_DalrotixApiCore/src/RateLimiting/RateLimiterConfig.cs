namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Limits for one subscription tier. Rules left at <see cref="RateLimitRule.None"/> are unlimited.
/// </summary>
public sealed class RateLimiterConfig
{
    /// <summary>
    /// The consumption allowance per quota period. 0 disables the quota check for this tier.
    /// </summary>
    public long QuotaPerPeriod { get; init; }

    /// <summary>
    /// The instance-wide in-flight cap over every request.
    /// </summary>
    public RateLimitRule InstanceConcurrency { get; init; } = RateLimitRule.None;

    /// <summary>
    /// The rule bounding the rate of all requests to one installation.
    /// </summary>
    public RateLimitRule InstanceRate { get; init; } = RateLimitRule.None;

    /// <summary>
    /// The rule bounding the rate of requests from one principal.
    /// </summary>
    public RateLimitRule PrincipalRate { get; init; } = RateLimitRule.None;

    /// <summary>
    /// Per-tool JSON-RPC limits, keyed by method name.
    /// </summary>
    public IReadOnlyDictionary<string, RateLimitRule> ToolRules { get; init; } =
        new Dictionary<string, RateLimitRule>(StringComparer.Ordinal);

    /// <summary>
    /// Per-route REST limits, keyed by endpoint.
    /// </summary>
    public IReadOnlyDictionary<string, RateLimitRule> EndpointRules { get; init; } =
        new Dictionary<string, RateLimitRule>(StringComparer.Ordinal);
}
