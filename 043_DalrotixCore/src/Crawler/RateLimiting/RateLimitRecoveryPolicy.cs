using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Immutable recovery orchestration policy for one effective crawler baseline,
/// derived from client-layer <see cref="Settings"/>. This type deliberately does
/// not use the server <c>CrawlerSettings</c> defaults.
/// </summary>
/// <param name="MaxConsecutiveRounds">Retry-round cap. Valid values: 1 through 5.</param>
/// <param name="ExhaustionAction">What to do when the budget is exhausted.</param>
/// <param name="InitialCooldown">Round-one cooldown. Valid values: 5 through 60 seconds.</param>
/// <param name="MaxRecovery">Total recovery budget. Valid values: 60 through 1800 seconds.</param>
/// <param name="MaxAttemptsPerUrl">Per-URL attempt budget. Valid values: 3 through 10.</param>
public sealed record RateLimitRecoveryPolicy(
    int MaxConsecutiveRounds,
    RateLimitExhaustionAction ExhaustionAction,
    TimeSpan InitialCooldown,
    TimeSpan MaxRecovery,
    int MaxAttemptsPerUrl)
{
    /// <summary>
    /// Positional parameters are shadowed here, so every construction path, including
    /// with-expressions and Default, passes through these clamps.
    /// </summary>
    public int MaxConsecutiveRounds { get; } = Math.Clamp(MaxConsecutiveRounds, 1, 5);

    /// <summary>
    /// An out-of-range cast value falls back to Pause rather than carrying an unnamed action
    /// forward.
    /// </summary>
    public RateLimitExhaustionAction ExhaustionAction { get; } =
        Enum.IsDefined(ExhaustionAction) ? ExhaustionAction : RateLimitExhaustionAction.Pause;

    /// <summary>
    /// A zero or negative cooldown becomes 5 seconds; 90 seconds becomes 60.
    /// </summary>
    public TimeSpan InitialCooldown { get; } = ClampSeconds(InitialCooldown, 5, 60);

    public TimeSpan MaxRecovery { get; } = ClampSeconds(MaxRecovery, 60, 1800);

    public int MaxAttemptsPerUrl { get; } = Math.Clamp(MaxAttemptsPerUrl, 3, 10);

    /// <summary>
    /// Fallback policy used when client-layer policy data is absent for a scan/resume.
    /// </summary>
    public static RateLimitRecoveryPolicy Default { get; } = new(
        MaxConsecutiveRounds: 3,
        ExhaustionAction: RateLimitExhaustionAction.Pause,
        InitialCooldown: TimeSpan.FromSeconds(30),
        MaxRecovery: TimeSpan.FromSeconds(900),
        MaxAttemptsPerUrl: 3
    );

    /// <summary>
    /// Builds the effective policy for exactly one scan or resume baseline.
    /// Missing values use the existing client defaults; out-of-range values are clamped.
    /// </summary>
    public static RateLimitRecoveryPolicy FromSettings(Settings settings)
    {
        // A null settings object throws here instead of silently taking every default.
        ArgumentNullException.ThrowIfNull(settings);

        // Each null setting takes the same value as Default, and out-of-range values are then
        // clamped by the property initializers.
        return new RateLimitRecoveryPolicy(
            MaxConsecutiveRounds: settings.MaxConsecutiveRateLimitRounds ?? 3,
            ExhaustionAction: settings.RateLimitExhaustionAction ?? RateLimitExhaustionAction.Pause,
            InitialCooldown: TimeSpan.FromSeconds(settings.RateLimitInitialCooldownSeconds ?? 30),
            MaxRecovery: TimeSpan.FromSeconds(settings.RateLimitMaxRecoverySeconds ?? 900),
            MaxAttemptsPerUrl: settings.MaxRateLimitAttemptsPerUrl ?? 3
        );
    }

    private static TimeSpan ClampSeconds(TimeSpan value, int minSeconds, int maxSeconds)
    {
        var seconds = value.TotalSeconds;
        // NaN fails both comparisons, so it is caught explicitly and mapped to the minimum rather
        // than passing through unchanged.
        if (double.IsNaN(seconds) || seconds < minSeconds)
        {
            return TimeSpan.FromSeconds(minSeconds);
        }

        // In-range values are returned as given, keeping sub-second precision such as 12.5
        // seconds.
        return seconds > maxSeconds ? TimeSpan.FromSeconds(maxSeconds) : value;
    }
}
