/*
 * Sets InternalFollowedInlinkUrlPercentile to 100 on the one URL chosen as the homepage. It first
 * counts URLs with followed internal inlinks, and when there are none it reports completion and
 * returns without writing. Otherwise it checks for cancellation and runs a single UPDATE inside
 * the database session's transaction, which picks one candidate row by priority.
 */
using System.Threading;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

public class UpdateHomepageUrlRankCommand : ProcessDatabaseCommand
{
    public UpdateHomepageUrlRankCommand(Action<string, int, int, int> message, CancellationToken cancellationToken) : base(message, cancellationToken) { }

    public override void Execute(IDatabaseSession databaseSession)
    {
        var hasRankedUrls = Query<int>(databaseSession, "SELECT COUNT(0) FROM UrlResource WHERE InternalFollowedInlinkUrlCount > 0 AND UrlType = 0");
        // COUNT always returns one row, so FirstOrDefault defaulting to 0 only matters if the
        // query returns nothing.
        if (hasRankedUrls.FirstOrDefault() == 0)
        {
            SendMessage("Verified URL Rank", 1, 1);
            return;
        }

        SendMessage("Verifying URL Rank", 1, 2);
        // This is the only cancellation check, so a cancel that arrives after it does not stop the
        // update.
        ThrowIfCancellationRequested();

        databaseSession.Execute((conn, trans) =>
        {
            // Four candidate sets are tagged 1 to 4, and ORDER BY priority LIMIT 1 keeps a row
            // from the lowest tag present. If nothing matches, the subquery yields NULL, Id = NULL
            // matches no row, and nothing changes. Within one tier, the ORDER BY does not fix
            // which Id is picked.
            conn.Execute(@"UPDATE UrlResource
SET InternalFollowedInlinkUrlPercentile = 100
WHERE Id = (
    SELECT Id FROM (
        -- Priority 1: Standard homepage (UrlPath='/', no query strings, not subdomain)
        SELECT Id, 1 as priority
        FROM UrlResource
        WHERE UrlType = 0
          AND UrlPath IS NOT NULL
          AND UrlPath = '/'
          AND (QueryStringKeyCount IS NULL OR QueryStringKeyCount = 0)
          AND (IsSubDomain = 0 OR IsSubDomain IS NULL)

        UNION ALL

        -- Priority 2: Homepage with query strings (not subdomain)
        SELECT Id, 2 as priority
        FROM UrlResource
        WHERE UrlType = 0
          AND UrlPath IS NOT NULL
          AND UrlPath = '/'
          AND (IsSubDomain = 0 OR IsSubDomain IS NULL)
          AND QueryStringKeyCount > 0

        UNION ALL

        -- Priority 3: Subdomain homepage (covers www.example.com when www is marked as subdomain)
        SELECT Id, 3 as priority
        FROM UrlResource
        WHERE UrlType = 0
          AND UrlPath IS NOT NULL
          AND UrlPath = '/'
          AND IsSubDomain = 1

        UNION ALL

        -- Priority 4: Fallback to IsRoot if no homepage found
        SELECT Id, 4 as priority
        FROM UrlResource
        WHERE IsRoot = 1
    )
    ORDER BY priority
    LIMIT 1
)", transaction: trans);
        });

        SendMessage("Completed verifying URL Rank", 2, 2);
    }
}
