using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Commands;

public class UpdateIncomingCanonicalCountCommand(
    long websiteAuditCrawlId,
    Action<string, int, int, int> message,
    CancellationToken cancellationToken)
    : ProcessDatabaseCommand(message, cancellationToken)
{
    public override void Execute(IDatabaseSession databaseSession)
    {
        Query(databaseSession, (conn, _) =>
        {
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        SendMessage("Updating incoming canonical counts", 0, 1);

        Query(databaseSession, (conn, tx) =>
        {
            // Dropping first lets CREATE succeed when an earlier run left the temp table on this
            // connection.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_incanon;", transaction: tx);
            // A row naming itself counts toward its own total. Example: if A and B name C, and C
            // names C, then C gets 3. Canonical hashes that match no row are dropped by the inner
            // join.
            conn.Execute(@"
                    CREATE TEMP TABLE temp.tmp_incanon AS
                    SELECT t.UrlHash AS UrlHash, COUNT(*) AS IncomingCanonicalCount
                    FROM UrlResource s
                    JOIN UrlResource t ON t.UrlHash = s.CanonicalUrlHash
                    WHERE s.CanonicalUrlHash IS NOT NULL AND s.CanonicalUrlHash <> 0
                    GROUP BY t.UrlHash;",
                transaction: tx);
            conn.Execute(@"
                    UPDATE UrlResource
                    SET IncomingCanonicalCount = x.IncomingCanonicalCount
                    FROM temp.tmp_incanon x
                    WHERE UrlResource.UrlHash = x.UrlHash;",
                transaction: tx);
            // Rows that no canonical points to get no row in the temp table, so they still hold
            // NULL here.
            conn.Execute(@"
                    UPDATE UrlResource
                    SET IncomingCanonicalCount = 0
                    WHERE IncomingCanonicalCount IS NULL;",
                transaction: tx);
            tx.Commit();
        });

        SendMessage("Completed incoming canonical counts", 1, 1);
    }
}
