/*
 * Selects finished crawls in the ArchiveOnlineOnly state whose archive date has been reached,
 * within the caller's transaction. The rows are buffered so that DeserializeAll on each one
 * carries through to the caller.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Archive.Queries;

/// <summary>
/// Returns finished crawls (status 10) waiting in ArchiveOnlineOnly whose archive date has
/// arrived, oldest archive date first.
/// </summary>
public sealed class FetchWebsiteAuditCrawlsToAutoArchiveQuery : IDatabaseQuery<IEnumerable<WebsiteAuditCrawl>>
{
    public IEnumerable<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // date() drops the time part, so a crawl dated later today still matches when @Date is
        // DateTime.Today.
        var query = new CommandDefinition(
            commandText: @"SELECT * FROM WebsiteAuditCrawl WHERE Status = 10 AND AwsArchiveDateTime IS NOT NULL AND date(AwsArchiveDateTime) <= @Date AND ArchiveState = @ArchiveState ORDER BY AwsArchiveDateTime",
            parameters: new
            {
                Date = DateTime.Today,
                ArchiveState = AwsArchiveState.ArchiveOnlineOnly
            },
            transaction: transaction,
            flags: CommandFlags.Buffered);

        var results = connection.Query<WebsiteAuditCrawl>(query);

        foreach (var result in results)
        {
            // Because the query is buffered, these in-place changes are on the objects returned.
            result?.DeserializeAll();
        }

        return results;
    }
}
