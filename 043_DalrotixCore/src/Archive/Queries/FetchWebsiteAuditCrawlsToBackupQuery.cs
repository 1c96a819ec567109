/*
 * Fetches finished crawls that are queued for backup and deserializes each one in place.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Archive.Queries;

/// <summary>
/// Returns finished crawls waiting in Backup. The query runs without the given
/// transaction.
/// </summary>
internal sealed class FetchWebsiteAuditCrawlsToBackupQuery : IDatabaseQuery<IEnumerable<WebsiteAuditCrawl>>
{
    public IEnumerable<WebsiteAuditCrawl> Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        // Passes the SQL and parameters straight to Query, so Dapper's default buffering applies
        // and all rows are read here.
        var results = connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE Status = 10 AND ArchiveState = @ArchiveState", new { ArchiveState = AwsArchiveState.Backup });

        foreach (var result in results)
        {
            // Skips any null entries.
            result?.DeserializeAll();
        }

        return results;
    }
}
