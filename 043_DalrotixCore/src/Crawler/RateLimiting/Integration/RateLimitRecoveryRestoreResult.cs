namespace Dalrotix.Core.Crawler.RateLimiting.Integration
{
    /// <summary>
    /// Outcome of restoring the rate-limit recovery ledger.
    /// </summary>
    /// <param name="Restored">Whether any unresolved descriptors were found.</param>
    /// <param name="ManualResume">Whether the crawl must be resumed manually.</param>
    /// <param name="UnresolvedCount">Number of unresolved descriptors.</param>
    /// <param name="State">The restored ledger.</param>
    public sealed record RateLimitRecoveryRestoreResult(
        bool Restored,
        bool ManualResume,
        int UnresolvedCount,
        RateLimitRecoveryState State);
}
