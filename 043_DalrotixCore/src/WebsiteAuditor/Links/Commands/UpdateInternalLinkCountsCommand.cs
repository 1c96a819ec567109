using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

/// <summary>
/// Rebuilds every incoming link count on internal pages from the Link table in one transaction.
/// </summary>
public sealed class UpdateInternalLinkCountsCommand(Action<string, int, int, int> message,
    CancellationToken cancellationToken) : Processes.ProcessDatabaseCommand(message, cancellationToken)
{
    public override void Execute(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
    {
        Query(databaseSession, (conn, _) =>
        {
            // temp_store=MEMORY keeps the temp table below in memory. mmap_size allows 256 MiB of
            // memory-mapped I/O, and busy_timeout waits up to 5000 ms for locks instead of failing
            // at once.
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        SendMessage($"Analysing internal links", 0, 1);

        // Check for cancellation
        ThrowIfCancellationRequested();

        Query(databaseSession, (conn, tx) =>
        {
            // CREATE TEMP TABLE has no IF NOT EXISTS, so a table left over on this connection
            // would make it fail.
            conn.Execute("DROP TABLE IF EXISTS temp.tmp_link_stats;", transaction: tx);

            // Suppose a page is linked twice by A with followed links and once by B with a
            // nofollow link. That gives InternalInlinkCount 3, InternalInlinkUrlCount 2, follow 2,
            // nofollow 1, followed URL count 1 and nofollowed URL count 1. A CASE without ELSE
            // yields NULL, which COUNT(DISTINCT) ignores.
            conn.Execute("""
                         CREATE TEMP TABLE temp.tmp_link_stats AS
                         SELECT
                           lnk.HrefHash,
                           COUNT(0)                                                                          AS InternalInlinkCount,
                           COUNT(DISTINCT lnk.ParentUrlHash)                                                 AS InternalInlinkUrlCount,
                           SUM(CASE WHEN lnk.IsNofollow = 0 THEN 1 ELSE 0 END)                              AS InternalFollowInlinkCount,
                           SUM(CASE WHEN lnk.IsNofollow = 1 THEN 1 ELSE 0 END)                              AS InternalNofollowInlinkCount,
                           COUNT(DISTINCT CASE WHEN lnk.IsNofollow = 0 THEN lnk.ParentUrlHash END)          AS InternalFollowedInlinkUrlCount,
                           COUNT(DISTINCT CASE WHEN lnk.IsNofollow = 1 THEN lnk.ParentUrlHash END)          AS InternalNofollowedInlinkUrlCount,
                           SUM(CASE WHEN lnk.IsNofollow = 0 AND lnk.Location = @Content THEN 1 ELSE 0 END)
                                                                                                             AS InternalFollowContentInlinkCount,
                           SUM(CASE WHEN lnk.IsNofollow = 1 AND lnk.Location = @Content THEN 1 ELSE 0 END)
                                                                                                             AS InternalNofollowContentInlinkCount,
                           SUM(CASE WHEN lnk.IsNofollow = 0 AND lnk.NonDescriptiveText = 1 THEN 1 ELSE 0 END)
                                                                                                             AS FollowInlinksWithNonDescriptiveText,
                           SUM(CASE WHEN lnk.IsJavaScript <> 0 THEN 1 ELSE 0 END)                           AS JavaScriptLinkCount
                         FROM Link lnk
                         WHERE lnk.IsInternal = 1
                         GROUP BY lnk.HrefHash;
                         """,
                new { Content = (int)LinkLocation.Content },
                tx);

            // The temp table belongs to this connection, so the updates below run on it, in the
            // same transaction.
            SendMessage($"Analysing internal links - applying updates", 0, 1);

            // The UPDATE ... FROM join touches only internal rows that have a stats row. The mix
            // flag is 1 only when both the followed and nofollow counts are positive, as in the A
            // and B example.
            conn.Execute("""
                         UPDATE UrlResource
                         SET
                             InternalInlinkCount                    = COALESCE(s.InternalInlinkCount, 0),
                             InternalInlinkUrlCount                 = COALESCE(s.InternalInlinkUrlCount, 0),
                             InternalFollowInlinkCount              = COALESCE(s.InternalFollowInlinkCount, 0),
                             InternalNofollowInlinkCount            = COALESCE(s.InternalNofollowInlinkCount, 0),
                             InternalFollowedInlinkUrlCount         = COALESCE(s.InternalFollowedInlinkUrlCount, 0),
                             InternalNofollowedInlinkUrlCount       = COALESCE(s.InternalNofollowedInlinkUrlCount, 0),
                             InternalFollowContentInlinkCount       = COALESCE(s.InternalFollowContentInlinkCount, 0),
                             InternalNofollowContentInlinkCount     = COALESCE(s.InternalNofollowContentInlinkCount, 0),
                             FollowInlinksWithNonDescriptiveText    = COALESCE(s.FollowInlinksWithNonDescriptiveText, 0),
                             JavaScriptLinkCount                    = COALESCE(s.JavaScriptLinkCount, 0),
                             IncomingLinksAreMixOfFollowAndNofollow  = CASE
                                 WHEN COALESCE(s.InternalFollowInlinkCount, 0) > 0
                                  AND COALESCE(s.InternalNofollowInlinkCount, 0) > 0
                                 THEN 1 ELSE 0 END
                         FROM temp.tmp_link_stats s
                         WHERE UrlResource.UrlHash = s.HrefHash
                           AND UrlResource.UrlType = @Internal;
                         """,
                new { Internal = (int)UrlType.Internal },
                tx);

            // Internal rows that no longer receive any link would otherwise keep stale counts.
            // Together with the previous statement, every internal row is rewritten. This must run
            // before the temp table is dropped.
            conn.Execute("""
                         UPDATE UrlResource
                         SET
                             InternalInlinkCount = 0,
                             InternalInlinkUrlCount = 0,
                             InternalFollowInlinkCount = 0,
                             InternalNofollowInlinkCount = 0,
                             InternalFollowedInlinkUrlCount = 0,
                             InternalNofollowedInlinkUrlCount = 0,
                             InternalFollowContentInlinkCount = 0,
                             InternalNofollowContentInlinkCount = 0,
                             FollowInlinksWithNonDescriptiveText = 0,
                             JavaScriptLinkCount = 0,
                             IncomingLinksAreMixOfFollowAndNofollow = 0
                         WHERE UrlType = @Internal
                           AND NOT EXISTS (
                               SELECT 1 FROM temp.tmp_link_stats s
                               WHERE s.HrefHash = UrlResource.UrlHash
                           );
                         """,
                new { Internal = (int)UrlType.Internal },
                tx);

            conn.Execute("DROP TABLE IF EXISTS temp.tmp_link_stats;", transaction: tx);

            tx.Commit();
        });

        // The checkpoint runs after commit and writes the WAL contents into the database file,
        // then truncates the WAL file.
        Query(databaseSession, (c, _) => { c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"); });

        SendMessage($"Completed analysing internal links", 1, 1);
    }
}
