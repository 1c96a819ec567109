/*
 * Runs four SQL updates in a fixed sequence, reporting each as step n of 5 through SendMessage.
 * The first two resolve Link rows to UrlResource ids by matching hashes. The last two attach a
 * separate LinkStats database file and copy its per-URL counts into UrlResource and into
 * Link.LinkingUrls.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Threading;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

public sealed class UpdateLinksFromLinkStatsDbCommand : ProcessDatabaseCommand
{
    private readonly string _linksStatsDataSource;
    
    /// <summary>
    /// The progress callback and cancellation token are passed straight to the base command.
    /// </summary>
    public UpdateLinksFromLinkStatsDbCommand(string linksStatsDataSource, Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken)
    {
        _linksStatsDataSource = linksStatsDataSource;
    }

    #region ProcessDatabaseCommand Impl.
    
    public override void Execute(IDatabaseSession databaseSession)
    {
        SendMessage("Updating link counts", 1, 5);
        // Matches Link.HrefHash to UrlResource.UrlHash. SQLite's UPDATE ... FROM only touches Link
        // rows that find a match, so unmatched links keep their current UrlId and CrawlStatus. A
        // matched resource with a null CrawlStatus writes 0.
        Execute(databaseSession, """
                                 UPDATE Link
                                       SET
                                       UrlId = UrlResource.Id,
                                       CrawlStatus = coalesce(UrlResource.CrawlStatus, 0)
                                       FROM UrlResource
                                       WHERE HrefHash = UrlResource.UrlHash
                                 """);
        
        SendMessage("Updating link counts", 2, 5);
        // Same join idea for the page a link sits on: ParentUrlHash is resolved to ParentUrlId,
        // and links whose parent has no UrlResource row are left unchanged.
        Execute(databaseSession, """
                                 UPDATE Link
                                       SET
                                       ParentUrlId = u.Id
                                       FROM UrlResource u
                                       WHERE u.UrlHash = Link.ParentUrlHash
                                 """);

        
        SendMessage("Updating link counts", 3, 5);
        Logger.Information("[UpdateLinksFromLinkStatsDbCommand.Execute] LinkStats Path {LinkStatusDbPath}", _linksStatsDataSource);
        // Copies ten counters from LinkStats onto each UrlResource whose UrlHash equals the stats
        // HrefHash and derives the mix flag. With 3 follow and 2 nofollow inlinks the flag is 1.
        // With 3 follow and 0 nofollow it is 0. Resources without a stats row keep their old
        // values.
        Execute(databaseSession, """
                                  ATTACH DATABASE @LinkStatsDataSource as LinkStatsDb;
                                                                    UPDATE UrlResource
                                                                    SET
                                                                    InternalInlinkCount = ls.InternalInlinkCount,
                                                                    InternalInlinkUrlCount = ls.InternalInlinkUrlCount,
                                                                    InternalFollowInlinkCount = ls.InternalFollowInlinkCount,
                                                                    InternalFollowedInlinkUrlCount = ls.InternalFollowedInlinkUrlCount,
                                                                    InternalNofollowedInlinkUrlCount = ls.InternalNofollowedInlinkUrlCount,
                                                                    InternalNofollowInlinkCount = ls.InternalNofollowInlinkCount,
                                                                    InternalFollowContentInlinkCount = ls.InternalFollowContentInlinkCount,
                                                                    InternalNofollowContentInlinkCount = ls.InternalNofollowContentInlinkCount,
                                                                    FollowInlinksWithNonDescriptiveText = ls.FollowInlinksWithNonDescriptiveText,
                                                                    JavaScriptLinkCount = ls.JavaScriptLinkCount,
                                                                    IncomingLinksAreMixOfFollowAndNofollow = CASE WHEN ls.InternalFollowInlinkCount > 0 AND ls.InternalNofollowInlinkCount > 0 then 1 ELSE 0 END
                                                                    FROM LinkStatsDb.LinkStats ls
                                                                    WHERE ls.HrefHash = UrlResource.UrlHash;
                                  """, new { LinkStatsDataSource = _linksStatsDataSource });

        SendMessage("Updating link counts", 4, 5);
        // Sets each Link's LinkingUrls to the internal inlink URL count recorded for that link's
        // target hash.
        Execute(databaseSession, """
                                  ATTACH DATABASE @LinkStatsDataSource as LinkStatsDb;
                                                                   UPDATE Link
                                                                   SET LinkingUrls = ls.InternalInlinkUrlCount
                                                                   FROM LinkStatsDb.LinkStats ls
                                                                   WHERE Link.HrefHash = ls.HrefHash;
                                  """, new { LinkStatsDataSource = _linksStatsDataSource });

        SendMessage("Completed anchor text and link counts", 5, 5);
    }

    #endregion
}
