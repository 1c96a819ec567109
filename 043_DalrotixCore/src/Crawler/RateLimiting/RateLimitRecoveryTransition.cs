namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Bounded committed transition used before lifecycle/streaming side effects.
/// It contains only recovery metadata and carries no URL or Address reference.
/// </summary>
/// <param name="PreviousState">Lifecycle state before the checkpoint commit.</param>
/// <param name="State">Lifecycle state after the checkpoint commit.</param>
/// <param name="ReasonCode">Recovery reason code for the transition.</param>
/// <param name="Snapshot">Snapshot captured from the committed checkpoint.</param>
/// <param name="Checkpoint">Exact checkpoint that callers must commit before publishing side effects.</param>
public sealed record RateLimitRecoveryTransition(
    RateLimitRecoveryState PreviousState,
    RateLimitRecoveryState State,
    string ReasonCode,
    RateLimitRecoverySnapshot Snapshot,
    RateLimitCoordinatorCheckpoint Checkpoint
);
