/*
 * Rebuilds URI membership from the frontier log on resume and re-appends pages whose dispatch was
 * interrupted. Pass one marks every hash at or beyond each source's dispatched cursor. Pass two
 * walks the band between the reconciled and dispatched cursors, appends unmarked pages, then
 * advances the reconciled cursor. Pending totals come from cursors re-read afterwards.
 */
using System.Collections.Generic;
using Serilog;
using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.Crawler.Frontier;

public static class FrontierResumeReconciler
{
    /// <summary>
    /// Appends go out in chunks of this size, and each band's partial chunk is flushed after its
    /// scan.
    /// </summary>
    private const int ReAppendBatchSize = 2000;
    /// <summary>
    /// One visit counter spans both passes, so progress fires at 100000, 200000 and so on.
    /// </summary>
    private const int ProgressInterval = 100_000;

    public static FrontierReconcileResult Reconcile(FrontierLogStore store, ConcurrentUriHashSet membership, System.Action<int>? progress = null, ILogger? logger = null)
    {
        System.Collections.Generic.IReadOnlyDictionary<int, FrontierCursorState> cursors = store.GetCursors();
        int visited = 0;
        long reAppended = 0;

        foreach (System.Collections.Generic.KeyValuePair<int, FrontierCursorState> entry in cursors)
        {
            int sourceId = entry.Key;
            FrontierCursorState cursor = entry.Value;
            store.ScanBand(sourceId, cursor.DispatchedThroughId, long.MaxValue, e =>
            {
                membership.Add(e.Page.UriHash);
                int v = ++visited;
                if (v % ProgressInterval == 0)
                {
                    progress?.Invoke(v);
                }
            });
        }

        // This pass runs after the first, so pages already pending are marked and are not
        // re-appended.
        foreach (System.Collections.Generic.KeyValuePair<int, FrontierCursorState> entry in cursors)
        {
            int sourceId = entry.Key;
            FrontierCursorState cursor = entry.Value;
            // Nothing is interrupted when the cursors are equal, for example reconciled 500 and
            // dispatched 500.
            if (cursor.ReconciledThroughId >= cursor.DispatchedThroughId)
            {
                continue;
            }

            var batch = new List<PageToCrawl>(ReAppendBatchSize);
            store.ScanBand(sourceId, cursor.ReconciledThroughId, cursor.DispatchedThroughId, e =>
            {
                // A page is queued only when Add returns true.
                if (membership.Add(e.Page.UriHash))
                {
                    batch.Add(e.Page);
                    if (batch.Count >= ReAppendBatchSize)
                    {
                        store.Append(batch);
                        reAppended += batch.Count;
                        batch.Clear();
                    }
                }

                int v = ++visited;
                if (v % ProgressInterval == 0)
                {
                    progress?.Invoke(v);
                }
            });

            if (batch.Count > 0)
            {
                store.Append(batch);
                reAppended += batch.Count;
            }

            // After its pages are appended, the band is marked reconciled so a later resume skips
            // it.
            store.SetReconciledThrough(sourceId, cursor.DispatchedThroughId);
        }

        // Cursors are re-read so the totals reflect the store after the appends.
        System.Collections.Generic.IReadOnlyDictionary<int, FrontierCursorState> updated = store.GetCursors();
        long pending = 0;
        long htmlPending = 0;
        foreach (FrontierCursorState c in updated.Values)
        {
            // Pending per source is appended minus dispatched, for example 1200 minus 900 gives
            // 300.
            pending += c.AppendedCount - c.DispatchedCount;
            htmlPending += c.HtmlPendingCount;
        }

        logger?.Information(
            "Reconciled frontier: {Visited} rows visited, {ReAppended} interrupted pages re-appended, {Pending} pending ({HtmlPending} HTML)",
            visited, reAppended, pending, htmlPending);

        return new FrontierReconcileResult(reAppended, pending, htmlPending, updated);
    }
}

public readonly record struct FrontierReconcileResult(
    long ReAppendedCount,
    long PendingCount,
    long HtmlPendingCount,
    System.Collections.Generic.IReadOnlyDictionary<int, FrontierCursorState> Cursors
);
