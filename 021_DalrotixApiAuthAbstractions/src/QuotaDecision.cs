namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Outcome of a tier quota check.
/// </summary>
public sealed record QuotaDecision(
    bool Allowed,
    bool WarningThresholdCrossed,
    DateTimeOffset? RetryAfterUtc)
{
    /// <summary>Default allow-all decision.</summary>
    public static QuotaDecision Allow { get; } = new(true, false, null);
}
