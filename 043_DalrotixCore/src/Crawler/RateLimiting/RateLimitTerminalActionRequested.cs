using Dalrotix.Configuration.Crawler;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Raised by the coordinator when recovery is exhausted and the audit must take the configured action.
/// </summary>
public sealed record RateLimitTerminalActionRequested(
    RateLimitExhaustionAction Action,
    string ReasonCode,
    RateLimitRecoverySnapshot Snapshot);
