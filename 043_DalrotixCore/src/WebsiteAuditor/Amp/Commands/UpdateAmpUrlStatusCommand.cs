/*
 * Fills in the AMP status columns of UrlResource in SQLite through two keyset-paged passes over
 * the same table. The first pass handles rows whose AMP alternate hash is set and not marked as
 * pointing to itself, copying the matching alternate row's crawl and indexability status. The
 * second pass handles AMP pages with a canonical hash, copying the canonical row's status. Each
 * chunk loads up to 50,000 ids into a temp table, updates through a join, commits, then
 * checkpoints the WAL.
 */
using Dapper;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Amp.Commands;

public sealed class UpdateAmpUrlStatusCommand(Action<string, int, int, int> message, CancellationToken cancellationToken)
    : ProcessDatabaseCommand(message, cancellationToken)
{
    public override void Execute(IDatabaseSession databaseSession)
    {
        // Session tuning before the batches: temp tables kept in memory, a 256 MiB memory map
        // (268435456 bytes), up to 5000 ms waiting on a locked database, and SQLite's optimizer
        // analysis.
        Query(databaseSession, (conn, _) =>
        {
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        // Counted with the same filters the two passes use, so their sum is the denominator of
        // every progress message.
        int totalWithAmp = 0, totalAmpPages = 0;
        Query(databaseSession, (conn, _) =>
        {
            (totalWithAmp, totalAmpPages) = conn.QueryFirst<(int, int)>(@"
                    SELECT
                      SUM(CASE WHEN AmpUrlHash IS NOT NULL AND AmpUrlHash <> 0
                                AND (AmpUrlPointsToSelf IS NULL OR AmpUrlPointsToSelf = 0)
                           THEN 1 ELSE 0 END),
                      SUM(CASE WHEN IsAmp = 1
                                AND CanonicalUrlHash IS NOT NULL AND CanonicalUrlHash <> 0
                           THEN 1 ELSE 0 END)
                    FROM UrlResource;");
        });
        var processed = totalWithAmp + totalAmpPages;

        SendMessage("Updating AMP URL status", 0, processed);

        // Alternate (AmpUrlHash) first
        long lastId = 0;
        // Keyset paging: each chunk starts after the largest Id of the previous one. With 120,000
        // matching rows, the chunks end after 50,000, 100,000 and 120,000 rows, and a fourth,
        // empty chunk ends the loop.
        const int chunkSize = 50_000;
        // Runs across both passes, so in the second pass it already includes the first pass's
        // rows.
        int cumulative = 0;

        while (true)
        {
            ThrowIfCancellationRequested();
            int insertedThisChunk = 0;

            Query(databaseSession, (conn, tx) =>
            {
                // Rebuilt for every chunk so it holds only that chunk's ids.
                conn.Execute("DROP TABLE IF EXISTS temp.tmp_workset;", transaction: tx);
                conn.Execute("CREATE TEMP TABLE temp.tmp_workset(Id INTEGER PRIMARY KEY, UrlHash BLOB, AmpHash BLOB) WITHOUT ROWID;", transaction: tx);

                conn.Execute(@"
                        INSERT INTO temp.tmp_workset(Id, UrlHash, AmpHash)
                        SELECT Id, UrlHash, AmpUrlHash
                        FROM UrlResource
                        WHERE AmpUrlHash IS NOT NULL AND AmpUrlHash <> 0
                          AND (AmpUrlPointsToSelf IS NULL OR AmpUrlPointsToSelf = 0)
                          AND Id > @LastId
                        ORDER BY Id
                        LIMIT @Chunk;", new { LastId = lastId, Chunk = chunkSize }, transaction: tx);

                (int inserted, long? maxIdNullable) = conn.QueryFirstOrDefault<(int, long?)>(
        "SELECT COUNT(1), MAX(Id) FROM temp.tmp_workset;",
        transaction: tx);

                insertedThisChunk = inserted;
                // Nothing left: this commits the transaction that only rebuilt the temp table, and
                // the check after the callback breaks the loop.
                if (insertedThisChunk == 0) { tx.Commit(); return; }
                lastId = maxIdNullable!.Value;

                // With the LEFT JOIN, an alternate hash matching no row gives AmpUrlStatus NULL,
                // AmpUrlIndexable 0, AmpUrlIsNotAmpHtml 1 and AmpUrlLoop 0. AmpUrlLoop is 1 only
                // when the alternate's canonical hash equals this page's own hash.
                conn.Execute(@"
                        UPDATE UrlResource
                        SET
                          AmpUrlStatus          = amp.CrawlStatus,
                          AmpUrlIndexableStatus = amp.IndexableStatus,
                          AmpUrlIndexable       = CASE WHEN amp.IndexableStatus = @Indexable THEN 1 ELSE 0 END,
                          AmpUrlIsNotAmpHtml    = CASE WHEN IFNULL(amp.IsAmp,0) = 0 THEN 1 ELSE 0 END,
                          AmpUrlLoop            = CASE WHEN amp.CanonicalUrlHash = ws.UrlHash THEN 1 ELSE 0 END
                        FROM temp.tmp_workset ws
                        LEFT JOIN UrlResource amp ON amp.UrlHash = ws.AmpHash
                        WHERE UrlResource.Id = ws.Id;", new { Indexable = (int)IndexableStatus.Indexable }, transaction: tx);

                tx.Commit();
            });

            if (insertedThisChunk == 0) { break; }

            cumulative += insertedThisChunk;
            // Reports only when the running total is a multiple of 50,000. A final partial chunk
            // taking it from 100,000 to 120,000 sends nothing here.
            if (cumulative % chunkSize == 0)
            {
                SendMessage($"Updated AMP alternate status for {cumulative} URLs", cumulative, processed);
            }

            // Truncates the WAL after each committed chunk so it does not grow across the whole
            // run.
            Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));
        }

        // Canonical for AMP pages
        lastId = 0;
        while (true)
        {
            ThrowIfCancellationRequested();
            int insertedThisChunk = 0;

            Query(databaseSession, (conn, tx) =>
            {
                conn.Execute("DROP TABLE IF EXISTS temp.tmp_amp_pages;", transaction: tx);
                conn.Execute("CREATE TEMP TABLE temp.tmp_amp_pages(Id INTEGER PRIMARY KEY, CanonHash BLOB) WITHOUT ROWID;", transaction: tx);

                conn.Execute(@"
                        INSERT INTO temp.tmp_amp_pages(Id, CanonHash)
                        SELECT Id, CanonicalUrlHash
                        FROM UrlResource
                        WHERE IsAmp = 1
                          AND CanonicalUrlHash IS NOT NULL AND CanonicalUrlHash <> 0
                          AND Id > @LastId
                        ORDER BY Id
                        LIMIT @Chunk;", new { LastId = lastId, Chunk = chunkSize }, transaction: tx);

                (int inserted, long? maxIdNullable) = conn.QueryFirstOrDefault<(int, long?)>(
        "SELECT COUNT(1), MAX(Id) FROM temp.tmp_amp_pages;",
        transaction: tx);

                insertedThisChunk = inserted;
                if (insertedThisChunk == 0) { tx.Commit(); return; }
                lastId = maxIdNullable!.Value;

                // An unmatched canonical hash leaves AmpCanonicalStatus NULL and
                // AmpCanonicalIndexable 0, since NULL never equals @Indexable.
                conn.Execute(@"
                        UPDATE UrlResource
                        SET
                          AmpCanonicalStatus          = can.CrawlStatus,
                          AmpCanonicalIndexableStatus = can.IndexableStatus,
                          AmpCanonicalIndexable       = CASE WHEN can.IndexableStatus = @Indexable THEN 1 ELSE 0 END
                        FROM temp.tmp_amp_pages ap
                        LEFT JOIN UrlResource can ON can.UrlHash = ap.CanonHash
                        WHERE UrlResource.Id = ap.Id;", new { Indexable = (int)IndexableStatus.Indexable }, transaction: tx);

                tx.Commit();
            });

            if (insertedThisChunk == 0) { break; }

            cumulative += insertedThisChunk;
            if (cumulative % chunkSize == 0)
            {
                // Subtracts the first pass's counted total so the message counts AMP pages only.
                SendMessage($"Updated AMP canonical status for {cumulative - totalWithAmp} AMP pages", cumulative, processed);
            }

            Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));
        }

        SendMessage($"Completed AMP URL status for {processed:N0} rows", cumulative, processed);
    }
}
