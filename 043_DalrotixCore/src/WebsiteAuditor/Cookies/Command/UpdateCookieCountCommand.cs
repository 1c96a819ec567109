using System;
using System.Threading;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Processes;

namespace Dalrotix.Core.WebsiteAuditor.Cookies.Command
{
    /// <summary>
    /// Updates the Urls column in CookieInfo with the count from UrlCookieInfo
    /// </summary>
    public sealed class UpdateCookieCountCommand : ProcessDatabaseCommand
    {
        public UpdateCookieCountCommand(Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken) { }

        public override void Execute(IDatabaseSession databaseSession)
        {
            int total = 0;
            Query(databaseSession, (conn, _) =>
            {
                conn.Execute("PRAGMA temp_store=MEMORY;");
                // This caps memory-mapped I/O at 268435456 bytes, which is 256 MB.
                conn.Execute("PRAGMA mmap_size=268435456;"); // 256MB
                conn.Execute("PRAGMA busy_timeout=5000;");
                conn.Execute("PRAGMA optimize;"); // Optional but helps after big changes

                total = conn.ExecuteScalar<int>("SELECT COUNT(0) FROM CookieInfo;");
            });

            if (total == 0)
            {
                return;
            }

            SendMessage("Analyzing duplicate content", 0, total);
            ThrowIfCancellationRequested();

            Query(databaseSession, (conn, tx) =>
            {
                // A temp table with this name may be left over from an earlier run that stopped,
                // so it is dropped before it is created again.
                conn.Execute("DROP TABLE IF EXISTS temp.tmp_cookie_counts;", transaction: tx);

                // Materialize compact counts keyed by NameHash
                conn.Execute(@"
                    CREATE TEMP TABLE temp.tmp_cookie_counts AS
                    SELECT NameHash, COUNT(0) AS Urls
                    FROM UrlCookieInfo
                    GROUP BY NameHash;", transaction: tx);

                SendMessage("Analyzing duplicate content", total / 2, total);

                // Primary update: set from a table keyed by NameHash
                conn.Execute(@"
                    UPDATE CookieInfo
                    SET Urls = COALESCE(c.Urls, 0)
                    FROM temp.tmp_cookie_counts c
                    WHERE CookieInfo.NameHash = c.NameHash;", transaction: tx);

                // Zero-out those CookieInfo rows that do not appear in the counts set
                conn.Execute(@"
                    UPDATE CookieInfo
                    SET Urls = 0
                    WHERE NOT EXISTS (
                        SELECT 1 FROM temp.tmp_cookie_counts c
                        WHERE c.NameHash = CookieInfo.NameHash
                    );", transaction: tx);

                conn.Execute("DROP TABLE IF EXISTS temp.tmp_cookie_counts;", transaction: tx);
                // Committing here writes the counts before the checkpoint below runs.
                tx.Commit(); // ensure progress is durable outside of a huge txn
            });

            // Checkpoint in its own auto-committed statement
            Query(databaseSession, (conn, _) =>
            {
                // TRUNCATE checkpoints the WAL file and then resets it to zero length. It runs
                // outside the transaction above, after that transaction has committed.
                conn.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
            });

            SendMessage("Analyzing duplicate content", total, total);
        }
    }
}
