using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Processes;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Commands;

/// <summary>
/// Updates parent <see cref="UrlResource"/> rows with aggregate counts
/// and total transfer size derived from their linked resource children
/// (<see cref="UrlResourceLink"/>), and updates root rows' incoming
/// resource references.
///
/// The implementation uses pure SQL set operations.
/// </summary>
public sealed class UpdateResourceInformationCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// The isPerformanceAudit argument is accepted but not read; only message and cancellationToken
    /// reach the base.
    /// </summary>
    public UpdateResourceInformationCommand(
        bool isPerformanceAudit,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        // Performance PRAGMAs, run outside any open transaction.
        //
        //   temp_store=MEMORY   — keep temp btrees in RAM rather than
        //                         spilling to the user's temp dir.
        //   busy_timeout=5000   — wait 5s for a concurrent lock instead
        //                         of failing immediately.
        //   mmap_size=268435456 — 256MB memory-map window.
        //   optimize            — refresh ANALYZE stats.
        Query(databaseSession, (conn, _) =>
        {
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        // ----------------------------------------------------------------
        // Step 1: HasFavicon, IncomingResourceReferences
        //
        // IncomingResourceReferences is reset for all resource rows
        // (UrlType IN (3,4)) every run, then set to the actual count of
        // UrlResourceLink rows that point at them, so the column always
        // reflects what's actually in UrlResourceLink.
        // ----------------------------------------------------------------
        Query(databaseSession, (conn, _) =>
        {
            // HasFavicon=true is only applied when a URL was discovered
            // from a favicon (UrlSource.FaviconImage).
            try
            {
                // SELECT 1 with LIMIT 1 yields 1 when any favicon-sourced URL exists and 0 (the
                // default for no row) otherwise, so this is an existence test, not a count.
                var hasFaviconCount = conn.ExecuteScalar<int>(
                    "SELECT 1 FROM Url WHERE UrlSource = @UrlSource LIMIT 1;",
                    new { UrlSource = UriSource.FaviconImage });
                // HasFavicon is only ever set to 1 here, never cleared, so a page flagged by an
                // earlier run keeps the flag.
                if (hasFaviconCount > 0)
                    conn.Execute("UPDATE UrlResource SET HasFavicon = 1 WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1;");
            }
            catch { /* tolerate pre-UrlSource schemas */ }

            // Zeroing first means resources that no longer have any incoming link end at 0 instead
            // of keeping an old count.
            conn.Execute(@"
                UPDATE UrlResource
                SET IncomingResourceReferences = 0
                WHERE UrlType IN (3,4);");

            // Each UrlResourceLink row counts, so a page linking the same resource twice adds 2
            // here, unlike the DISTINCT pairs used in step 2.
            conn.Execute(@"
                CREATE TEMP TABLE temp.tmp_incoming_refs AS
                SELECT HrefHash AS UrlHash, COUNT(*) AS IncomingResourceReferences
                FROM UrlResourceLink
                GROUP BY HrefHash;");

            // UPDATE ... FROM needs SQLite 3.33 or later.
            conn.Execute(@"
                UPDATE UrlResource
                SET IncomingResourceReferences = r.IncomingResourceReferences
                FROM temp.tmp_incoming_refs r
                WHERE UrlResource.UrlHash = r.UrlHash
                  AND UrlResource.UrlType IN (3,4);");

            // Dropped at the end so the CREATE above does not fail on the next run in the same
            // connection.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_incoming_refs;");
        });

        SendMessage("Updating resource information", 0, 1);

        ThrowIfCancellationRequested();

        // ----------------------------------------------------------------
        // Step 2: parent UrlResource rows.
        //
        // Joins UrlResourceLink to UrlResource twice: once on the parent
        // (filtered to crawled HTML pages: UrlType=Url, CrawlStatus=Crawled,
        // ContentType=Html) and once on the child (unfiltered). Parents
        // without any resource links get their aggregate columns zeroed.
        //
        // A single transaction wraps the aggregate temp table and the
        // UPDATEs.
        // ----------------------------------------------------------------
        Query(databaseSession, (conn, tx) =>
        {
            // Clears a temp table left behind by an earlier failed run on this connection, since
            // CREATE TABLE without IF NOT EXISTS would throw.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_resource_stats;", transaction: tx);

            // tmp_resource_stats holds one row per crawled HTML page that
            // has resource links, with the aggregates of its linked
            // resources.
            conn.Execute(@"
                CREATE TEMP TABLE temp.tmp_resource_stats AS
                SELECT
                    p.Id,
                    COUNT(*)                                                              AS TotalResources,
                    SUM(COALESCE(t.FileByteSize, 0))                                     AS TotalResourcesTransferSize,
                    SUM(CASE WHEN t.CrawlStatus > @Redirect THEN 1 ELSE 0 END)           AS BrokenResourceCount,
                    SUM(CASE WHEN t.IndexableStatus = @Disallowed THEN 1 ELSE 0 END)     AS DisallowedResourceCount
                FROM (
                    SELECT DISTINCT l.ParentUrlHash, l.HrefHash
                    FROM UrlResourceLink l
                ) dl
                JOIN UrlResource p ON p.UrlHash = dl.ParentUrlHash
                    AND p.UrlType = 0 AND p.CrawlStatus = 1 AND p.ContentType = 1
                JOIN UrlResource t ON t.UrlHash = dl.HrefHash
                GROUP BY p.Id;",
                new { Redirect = (int)CrawlStatus.Redirect, Disallowed = (int)IndexableStatus.Disallowed },
                tx);

            SendMessage("Updating resource information - applying updates", 0, 1);

            // Size and count are each written to two columns with the same value, for example 12
            // resources of 40000 bytes give TotalResources = ResourceCount = 12 and both size
            // columns 40000.
            conn.Execute(@"
                UPDATE UrlResource
                SET
                    TotalResourcesTransferSize = COALESCE(r.TotalResourcesTransferSize, 0),
                    TotalResourcesSize         = COALESCE(r.TotalResourcesTransferSize, 0),
                    TotalResources             = COALESCE(r.TotalResources, 0),
                    ResourceCount              = COALESCE(r.TotalResources, 0),
                    BrokenResourceCount        = COALESCE(r.BrokenResourceCount, 0),
                    DisallowedResourceCount    = COALESCE(r.DisallowedResourceCount, 0),
                    PageByteSize               = COALESCE(UrlResource.FileByteSize, 0)
                FROM temp.tmp_resource_stats r
                WHERE UrlResource.Id = r.Id;",
                transaction: tx);

            // Parents that had no resource links get all six columns
            // explicitly zeroed.
            conn.Execute(@"
                UPDATE UrlResource
                SET TotalResourcesTransferSize = 0,
                    TotalResourcesSize = 0,
                    TotalResources = 0,
                    ResourceCount = 0,
                    BrokenResourceCount = 0,
                    DisallowedResourceCount = 0,
                    PageByteSize = COALESCE(FileByteSize, 0)
                WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1
                  AND Id NOT IN (SELECT Id FROM temp.tmp_resource_stats);",
                transaction: tx);

            // The drop happens before Commit so the temp table goes away together with the updates
            // in one transaction.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_resource_stats;", transaction: tx);
            tx.Commit();
        });

        // ----------------------------------------------------------------
        // Final checkpoint.
        //
        // Checkpoints the WAL into the database file and truncates the
        // WAL back to zero.
        // ----------------------------------------------------------------
        Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));

        SendMessage("Completed updating resource information", 1, 1);
    }
}
