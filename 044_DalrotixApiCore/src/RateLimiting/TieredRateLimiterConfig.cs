using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Rate-limit tiers, resolved to a tier's <see cref="RateLimiterConfig"/> per request.
/// </summary>
public sealed class TieredRateLimiterConfig
{
    /// <summary>
    /// The limits for any tier without its own entry in <see cref="Tiers"/>, including an unresolved caller's tier.
    /// </summary>
    public RateLimiterConfig Default { get; init; } = new();

    /// <summary>
    /// The limits per subscription tier. An absent tier or one without an entry falls back to <see cref="Default"/>.
    /// </summary>
    public IReadOnlyDictionary<ApiRateLimitTier, RateLimiterConfig> Tiers { get; init; } =
        new Dictionary<ApiRateLimitTier, RateLimiterConfig>();

    /// <summary>
    /// The tier's limits, or <see cref="Default"/> when the tier has no entry.
    /// </summary>
    public RateLimiterConfig ForTier(ApiRateLimitTier? tier)
        => tier is { } value && Tiers.TryGetValue(value, out var tierConfig) ? tierConfig : Default;
}
