namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// What reconciliation left behind: the stored checkpoint and whether unresolved rows remain to restore.
/// </summary>
public sealed record RateLimitRetryReconcileResult(RateLimitCoordinatorCheckpoint? Checkpoint, bool Resumable);
