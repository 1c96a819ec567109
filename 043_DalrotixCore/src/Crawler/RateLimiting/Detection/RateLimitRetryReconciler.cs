using Serilog;

using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.RateLimiting.Persistence;
using Dalrotix.Core.WebsiteAuditor.RateLimiting;

namespace Dalrotix.Core.Crawler.RateLimiting.Detection;

/// <summary>
/// Brings the retry journal in line with the audit database before a crawl resumes: rows whose URL already has a
/// committed result are resolved, rows left dispatched or awaiting commit by the stopped process go back to pending,
/// and the scheduler is told the journal owns the rest, so they are neither scheduled twice nor dispatched from its queue.
/// </summary>
internal sealed class RateLimitRetryReconciler(
    SqliteRateLimitRetryStore store,
    Func<IReadOnlyList<long>, IReadOnlySet<long>> committedLookup,
    TimeProvider time,
    ILogger? logger,
    int batchSize)
{
    public RateLimitRetryReconcileResult Reconcile(IRetryOwnershipAware? scheduler, bool manualResume)
    {
        var started = time.GetTimestamp();
        // Read every unresolved row first; resolving while paging would move the cursor under us.
        var rows = store.EnumerateUnresolvedRows(batchSize).ToList();

        int resolved = 0, reverted = 0;
        var owned = new List<long>();
        foreach (var batch in rows.Chunk(batchSize))
        {
            var hashes = batch.Select(r => r.UrlHash).Distinct().ToList();
            var committed = committedLookup(hashes);
            if (committed.Count > 0)
            {
                resolved += store.ResolveCommittedAnyState(committed.ToList());
            }

            var interrupted = batch
                .Where(r => !committed.Contains(r.UrlHash) && r.State is RateLimitRetryState.Dispatched or RateLimitRetryState.ResultPendingCommit)
                .Select(r => r.UrlHash).Distinct().ToList();
            if (interrupted.Count > 0)
            {
                reverted += store.RevertUncommittedToPending(interrupted);
            }

            owned.AddRange(hashes.Where(h => !committed.Contains(h)));
        }

        if (scheduler != null && owned.Count > 0)
        {
            scheduler.SeedOwnedHashes(owned);
            scheduler.RemoveDispatchEvidence(owned);
        }

        var checkpoint = store.LoadCheckpointAsync(CancellationToken.None).GetAwaiter().GetResult();

        logger?.Information(
            "Rate-limit journal reconciled. ManualResume={ManualResume} Rows={Rows} Resolved={Resolved} Reverted={Reverted} Owned={Owned} Checkpoint={HasCheckpoint} Elapsed={Elapsed}",
            manualResume, rows.Count, resolved, reverted, owned.Count, checkpoint != null, time.GetElapsedTime(started));

        return new RateLimitRetryReconcileResult(checkpoint, owned.Count > 0);
    }
}
