namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// <c>FeatureFlags</c> options section shared across consuming modules: one base URL + secret, and a <c>Domains</c>
/// map whose keys are the OpenFeature domains each module registers (per-domain bind). In-tree modules are cooperative; an embedding is
/// adversarial, which is why evaluation never crosses a domain boundary and the public surface is allowlist-gated.
/// </summary>
public sealed class FeatureFlagsOptions
{
    public const string SectionName = "FeatureFlags";
    public const string DomainsSectionName = "Domains";

    public string? BaseUrl { get; set; }

    public string? ClientSecret { get; set; }

    /// <summary>
    /// Fresh answers are served for 30 seconds; stale ones remain usable for up to 24 hours after
    /// that.
    /// </summary>
    public TimeSpan CacheTtl { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan StaleTtl { get; set; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Each remote request is limited to 2 seconds before it counts as a failure.
    /// </summary>
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>The public surface reads only these keys; every other read serves the caller's <c>defaultValue</c>.</summary>
    public List<string> PublicFlagAllowlist { get; set; } = new();
}
