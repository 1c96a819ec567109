using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Commands;

public sealed class UpdateCanonicalIndexableStatusCommand(
    long websiteAuditCrawlId,
    Action<string, int, int, int> message,
    CancellationToken cancellationToken)
    : ProcessDatabaseCommand(message, cancellationToken)
{
    public override void Execute(IDatabaseSession databaseSession)
    {
        Query(databaseSession, (conn, _) =>
        {
            // Keeps temporary structures in memory, allows memory-mapped I/O up to 256 MiB, and
            // waits up to 5000 ms on a locked database before failing.
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        SendMessage("Analysing URL Canonical Status", 0, 1);
        ThrowIfCancellationRequested();

        Query(databaseSession, (conn, tx) =>
        {
            // Example: if A names B and B names A, then A gets CanonicalLoop 1. A row naming
            // itself gets 0 because the hashes are equal. Rows whose canonical hash matches no row
            // have no join partner, so they are left unchanged.
            conn.Execute(@"
                    UPDATE UrlResource
                    SET
                        CanonicalIndexableStatus = target.IndexableStatus,
                        CanonicalLoop = CASE
                            WHEN UrlResource.UrlHash <> UrlResource.CanonicalUrlHash
                             AND target.CanonicalUrlHash IS NOT NULL
                             AND target.CanonicalUrlHash <> 0
                             AND target.CanonicalUrlHash = UrlResource.UrlHash
                            THEN 1 ELSE 0
                        END
                    FROM UrlResource target
                    WHERE target.UrlHash = UrlResource.CanonicalUrlHash
                      AND UrlResource.UrlType = 0
                      AND UrlResource.CanonicalUrlHash <> 0
                      AND UrlResource.CanonicalUrlHash IS NOT NULL;",
                transaction: tx);
            tx.Commit();
        });

        // TRUNCATE copies the log into the main file and then empties the log file.
        Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));

        SendMessage("Completed analysing URL Canonical Status", 1, 1);
    }
}
