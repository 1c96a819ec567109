/*
 * A settable property bag for a rate-limit recovery checkpoint: generation and round counters,
 * session start, budget deadline, next eligible time and last transition kept as strings, raw and
 * abandoned counts, limits on rounds, cooldown, recovery time and attempts per URL, and text for
 * state, reason and exhaustion action.
 */
namespace Dalrotix.Core.WebsiteAuditor.RateLimiting;

public class RateLimitRecoveryCheckpoint
{
    /// <summary>
    /// CurrentSchemaVersion is a fixed constant, while SchemaVersion on each instance is separate
    /// and starts at 0.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public long Id { get; set; }

    public int SchemaVersion { get; set; }

    public int Generation { get; set; }

    public int ConsecutiveRounds { get; set; }

    public string SessionStartUtc { get; set; }

    public string BudgetDeadlineUtc { get; set; }

    public string NextEligibleUtc { get; set; }

    public long RawRateLimitCount { get; set; }

    public long AbandonedByCapCount { get; set; }

    public int MaxConsecutiveRounds { get; set; }

    public int InitialCooldownSeconds { get; set; }

    public int MaxRecoverySeconds { get; set; }

    public int MaxAttemptsPerUrl { get; set; }

    public string State { get; set; } = string.Empty;

    public string ReasonCode { get; set; } = string.Empty;

    public string ExhaustionAction { get; set; } = string.Empty;

    public string LastTransitionUtc { get; set; }
}
