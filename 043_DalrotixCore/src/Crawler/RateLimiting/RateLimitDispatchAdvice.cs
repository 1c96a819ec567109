using System;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Dispatcher advice for one poll cycle.
/// </summary>
/// <param name="Action">Dispatch decision.</param>
/// <param name="Candidate">Candidate associated with the decision when present.</param>
/// <param name="WaitFor">Optional wait interval when the action is a wait or drain.</param>
public sealed record RateLimitDispatchAdvice(
    RateLimitDispatchAction Action,
    RateLimitAttemptCandidate Candidate = null,
    TimeSpan? WaitFor = null
);
