/*
 * Recomputes, for each page in UrlResource, how many of its outgoing links point to redirecting
 * targets and how many point to other failed targets. It resets both counts to zero. It then
 * collects failing targets into a temp table and aggregates link rows per parent page. Finally it
 * writes the totals back in one transaction, with WAL checkpoints between phases. Progress is
 * reported against the UrlResource row count, and cancellation is checked before the heavy phases.
 */
using System;
using System.Threading;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Crawler;


namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

public sealed class UpdateOutgoingLinksCountCommand : ProcessDatabaseCommand
{
    // Each link of a page is a row of UrlResourceLink when links are compressed, of Link otherwise.
    private readonly string _linkTable;

    public UpdateOutgoingLinksCountCommand(
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        _linkTable = websiteAuditCrawl.Settings.DoCompressedLinkAnalysis ? "UrlResourceLink" : "Link";
    }


    public override void Execute(IDatabaseSession databaseSession)
    {
        var total = 0;

        Query(databaseSession, (conn, _) =>
        {
            // Session tuning: temp tables in memory, a 256 MiB memory map, waiting up to 5000 ms
            // on locks, and refreshing the planner statistics.
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");

            // The row count serves only as the progress scale; the phase messages are sent at
            // quarter fractions of it.
            total = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM UrlResource;");
        });

        if (total == 0)
        {
            // With no pages there is nothing to update, and no progress messages are sent.
            return;
        }

        SendMessage("Analysing outgoing links", 0, total);
        ThrowIfCancellationRequested();

        Query(databaseSession, (conn, tx) =>
        {
            // Resetting first is needed because the later update only touches pages that have at
            // least one bad target; all other pages must end at zero.
            conn.Execute(@"
                UPDATE UrlResource
                SET OutgoingRedirectLinkCount = 0,
                    OutgoingBrokenLinkCount   = 0;", transaction: tx);
            tx.Commit();
        });
        // Truncates the WAL file after the large write.
        Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));

        SendMessage("Analysing outgoing links - computing target statuses", total / 4, total);
        ThrowIfCancellationRequested();

        Query(databaseSession, (conn, tx) =>
        {
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_bad_targets;", transaction: tx);
            conn.Execute(@"
                CREATE TEMP TABLE temp.tmp_bad_targets(UrlHash INTEGER PRIMARY KEY, CrawlStatus INTEGER) WITHOUT ROWID;",
                    transaction: tx);
            // Any status other than Success or Disallowed counts as bad. Rows with a NULL
            // CrawlStatus do not match NOT IN and are left out.
            conn.Execute(@"
                INSERT OR IGNORE INTO temp.tmp_bad_targets(UrlHash, CrawlStatus)
                SELECT UrlHash, CrawlStatus
                FROM UrlResource
                WHERE CrawlStatus NOT IN (@Success, @Disallowed);",
                new
                {
                    Success    = (int)CrawlStatus.Success,
                    Disallowed = (int)CrawlStatus.Disallowed,
                },
                transaction: tx);

            SendMessage("Analysing outgoing links - aggregating counts", total / 2, total);

            conn.Execute("DROP TABLE IF EXISTS temp.tmp_counts;", transaction: tx);
            conn.Execute(@"
                CREATE TEMP TABLE temp.tmp_counts(UrlHash INTEGER PRIMARY KEY,
                    OutgoingRedirectLinkCount INTEGER, OutgoingBrokenLinkCount INTEGER) WITHOUT ROWID;",
                transaction: tx);

            // Counts every link row, so duplicates add up. For example, a page with one link to a
            // Redirect target and two links to the same failed non-redirect target gets 1 and 2.
            conn.Execute($@"
                INSERT INTO temp.tmp_counts(UrlHash, OutgoingRedirectLinkCount, OutgoingBrokenLinkCount)
                SELECT
                  lnk.ParentUrlHash,
                  SUM(CASE WHEN bt.CrawlStatus = @Redirect THEN 1 ELSE 0 END),
                  SUM(CASE WHEN bt.CrawlStatus <> @Redirect THEN 1 ELSE 0 END)
                FROM {_linkTable} lnk
                INNER JOIN temp.tmp_bad_targets bt ON bt.UrlHash = lnk.HrefHash
                GROUP BY lnk.ParentUrlHash;",
                new { Redirect = (int)CrawlStatus.Redirect },
                transaction: tx);

            SendMessage("Analysing outgoing links - applying updates", total * 3 / 4, total);

            // Pages without a row in tmp_counts keep the zeros from the reset.
            conn.Execute(@"
                UPDATE UrlResource
                SET OutgoingRedirectLinkCount = c.OutgoingRedirectLinkCount,
                    OutgoingBrokenLinkCount   = c.OutgoingBrokenLinkCount
                FROM temp.tmp_counts c
                WHERE UrlResource.UrlHash = c.UrlHash;",
                transaction: tx);

            // The temp tables are dropped inside the transaction, so a rerun starts clean; the
            // DROP IF EXISTS statements above cover a previous failed run.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_bad_targets;", transaction: tx);
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_counts;", transaction: tx);
            tx.Commit();
        });
        Query(databaseSession, (c, _) => c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"));

        SendMessage($"Completed analysing outgoing links for {total} URLs", total, total);
    }

}
