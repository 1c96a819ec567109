using System;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Durable coordinator checkpoint row.
/// </summary>
/// <param name="State">State machine value.</param>
/// <param name="Generation">Monotonic coordinator cycle generation.</param>
/// <param name="ConsecutiveRounds">Round counter for global pressure rounds.</param>
/// <param name="SessionStartUtc">Crawl start UTC.</param>
/// <param name="BudgetDeadlineUtc">Global session deadline.</param>
/// <param name="NextEligibleUtc">Next eligible ordinary attempt due time.</param>
/// <param name="ReasonCode">Reason/status for latest transition.</param>
/// <param name="RawRateLimitCount">Observed 429 count.</param>
/// <param name="AbandonedByCapCount">Count of attempts flagged as abandoned after retries.</param>
/// <param name="MaxConsecutiveRounds">Configured threshold for global pressure handling.</param>
/// <param name="ExhaustionAction">Configured exhaustion action.</param>
/// <param name="InitialCooldownSeconds">Configured initial cooldown duration.</param>
/// <param name="MaxRecoverySeconds">Configured cap for wait-until timestamps.</param>
/// <param name="MaxAttemptsPerUrl">Configured max dispatch attempts per URL.</param>
public sealed record RateLimitCoordinatorCheckpoint(
    string State,
    int Generation,
    int ConsecutiveRounds,
    DateTimeOffset? SessionStartUtc,
    DateTimeOffset? BudgetDeadlineUtc,
    DateTimeOffset? NextEligibleUtc,
    string ReasonCode,
    long RawRateLimitCount,
    long AbandonedByCapCount,
    int MaxConsecutiveRounds,
    string ExhaustionAction,
    int InitialCooldownSeconds,
    int MaxRecoverySeconds,
    int MaxAttemptsPerUrl
);
