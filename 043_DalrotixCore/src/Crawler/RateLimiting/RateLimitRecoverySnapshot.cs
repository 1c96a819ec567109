/*
 * Holds one recovery-coordinator reading as a flat set of settable counters, limits and
 * timestamps, with State, ExhaustionAction and ReasonCode kept as plain strings.
 */
namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Immutable coordinator observation consumed by hub lifecycle and UI presentation.
/// <c>ServerUtc</c> marks the coordinator clock.
/// </summary>
public sealed class RateLimitRecoverySnapshot
{
    public int Generation { get; set; }

    public long Revision { get; set; }

    public string State { get; set; } = "Normal";

    public int ConsecutiveRounds { get; set; }

    public int MaxRounds { get; set; }

    public long RawRateLimitCount { get; set; }

    public int RetryDebtCount { get; set; }

    public long AbandonedByCapCount { get; set; }

    public int InFlightCount { get; set; }

    /// <summary>
    /// The "Pause" default matches the action RateLimitRecoveryPolicy falls back to for a missing
    /// or undefined exhaustion action.
    /// </summary>
    public string ExhaustionAction { get; set; } = "Pause";

    public DateTimeOffset? NextEligibleUtc { get; set; }

    public DateTimeOffset ServerUtc { get; set; }

    public double? RemainingDelaySeconds { get; set; }

    public double? BudgetRemainingSeconds { get; set; }

    public int EffectiveConcurrency { get; set; }

    public int ConfiguredConcurrency { get; set; }

    public double? EffectiveRate { get; set; }

    /// <summary>
    /// RateLimitRecoveryLimits turns a missing or non-positive rate into null, meaning no rate
    /// limit.
    /// </summary>
    public double? ConfiguredRate { get; set; }

    public string ReasonCode { get; set; } = "None";
}
