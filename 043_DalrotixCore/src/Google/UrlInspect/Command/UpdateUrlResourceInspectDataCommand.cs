/*
 * Writes the Google URL inspection results held on one UrlResource back to its database row,
 * setting all eighteen UrlInspect columns from the object's properties in a single UPDATE inside
 * the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Google.UrlInspect.Command;

public sealed class UpdateUrlResourceInspectDataCommand : DatabaseCommandBase
{
    private readonly UrlResource _urlResource;

    /// <summary>
    /// Only the reference is kept, so property values are read when Execute runs, not when the
    /// command is built.
    /// </summary>
    public UpdateUrlResourceInspectDataCommand(UrlResource urlResource)
    {
        _urlResource = urlResource;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper fills each @ name from the UrlResource property of the same name, so a new column
        // needs a matching property; Id selects the row, and if no row has that Id nothing changes
        // and no error is raised.
        connection.Execute(@"UPDATE UrlResource SET 
                UrlInspectFetched = @UrlInspectFetched,
                UrlInspectLink = @UrlInspectLink,
                UrlInspectLastCrawlDays = @UrlInspectLastCrawlDays,
                UrlInspectCanonicalState = @UrlInspectCanonicalState,
                UrlInspectHttpStatusCode = @UrlInspectHttpStatusCode,
                UrlInspectVerdict = @UrlInspectVerdict,
                UrlInspectRobotsTxtState = @UrlInspectRobotsTxtState,
                UrlInspectIndexingState = @UrlInspectIndexingState,
                UrlInspectPageFetchState = @UrlInspectPageFetchState,
                UrlInspectCrawledAs = @UrlInspectCrawledAs,
                UrlInspectCoverageState = @UrlInspectCoverageState,
                UrlInspectGoogleCanonical = @UrlInspectGoogleCanonical,
                UrlInspectUserCanonical = @UrlInspectUserCanonical,
                UrlInspectLastCrawlTime = @UrlInspectLastCrawlTime,
                UrlInspectAmpVerdict = @UrlInspectAmpVerdict,
                UrlInspectSummary = @UrlInspectSummary,
                UrlInspectSitemapIndexed = @UrlInspectSitemapIndexed,
                UrlInspectRichResultVerdict = @UrlInspectRichResultVerdict
                WHERE Id = @Id", _urlResource, transaction);
    }
}
