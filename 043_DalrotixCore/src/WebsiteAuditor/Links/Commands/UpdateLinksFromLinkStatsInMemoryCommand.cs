using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

public sealed class UpdateLinksFromLinkStatsInMemoryCommand(long websiteAuditCrawlId,
    bool isCompressLinks,
    Action<string, int, int, int> message,
    CancellationToken cancellationToken) : Processes.ProcessDatabaseCommand(message, cancellationToken)
{
    public override void Execute(Dalrotix.WebsiteAuditor.Abstractions.Data.IDatabaseSession databaseSession)
    {
        Query(databaseSession, (conn, _) =>
        {
            // Same connection settings as the other link commands: in-memory temp storage, a 256
            // MiB memory map, a 5000 ms lock wait, and a statistics refresh.
            conn.Execute("PRAGMA temp_store=MEMORY;");
            conn.Execute("PRAGMA mmap_size=268435456;");
            conn.Execute("PRAGMA busy_timeout=5000;");
            conn.Execute("PRAGMA optimize;");
        });

        SendMessage($"Updating link counts from LinkStats", 0, 1);

        // Check for cancellation
        ThrowIfCancellationRequested();

        Query(databaseSession, (conn, tx) =>
        {
            // Matching is by hash alone, with no UrlType filter. Rows without a LinkStats entry
            // are not touched, so they keep their earlier values. A page is marked as mixed only
            // when both its followed and nofollow counts are above zero.
            conn.Execute("""
                         UPDATE UrlResource
                         SET
                             FollowInlinksWithNonDescriptiveText   = COALESCE(ls.FollowInlinksWithNonDescriptiveText, 0),
                             InternalInlinkCount                   = COALESCE(ls.InternalInlinkCount, 0),
                             InternalFollowInlinkCount             = COALESCE(ls.InternalFollowInlinkCount, 0),
                             InternalInlinkUrlCount                = COALESCE(ls.InternalInlinkUrlCount, 0),
                             InternalFollowedInlinkUrlCount        = COALESCE(ls.InternalFollowedInlinkUrlCount, 0),
                             InternalNofollowedInlinkUrlCount      = COALESCE(ls.InternalNofollowedInlinkUrlCount, 0),
                             InternalNofollowInlinkCount           = COALESCE(ls.InternalNofollowInlinkCount, 0),
                             InternalFollowContentInlinkCount      = COALESCE(ls.InternalFollowContentInlinkCount, 0),
                             InternalNofollowContentInlinkCount    = COALESCE(ls.InternalNofollowContentInlinkCount, 0),
                             IncomingLinksAreMixOfFollowAndNofollow = CASE
                                 WHEN COALESCE(ls.InternalFollowInlinkCount, 0) > 0
                                  AND COALESCE(ls.InternalNofollowInlinkCount, 0) > 0
                                 THEN 1 ELSE 0 END,
                             JavaScriptLinkCount                   = COALESCE(ls.JavaScriptLinkCount, 0)
                         FROM LinkStats ls
                         WHERE ls.HrefHash = UrlResource.UrlHash;
                         """, transaction: tx);

            tx.Commit();
        });

        // Runs after the commit, so the updated pages can be written back and the WAL file
        // truncated.
        Query(databaseSession, (c, _) => { c.Execute("PRAGMA wal_checkpoint(TRUNCATE);"); });

        SendMessage($"Completed updating link counts from LinkStats", 1, 1);
    }
}
