/*
 * Loads finished crawls in one archive state through Dapper and runs DeserializeAll on each before
 * handing back the array.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Archive.Queries;

/// <summary>
/// Returns every finished crawl in ArchiveOnlineOnly, whatever its archive date.
/// </summary>
internal sealed class FetchWebsiteAuditCrawlsToArchiveOnlineOnlyQuery : IDatabaseQuery<IEnumerable<WebsiteAuditCrawl>>
{
    public IEnumerable<WebsiteAuditCrawl> Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        // Status = 10 is the same finished filter the other crawl queries here use, and the
        // archive state goes in as a parameter.
        var query = new CommandDefinition(
            commandText: "SELECT * FROM WebsiteAuditCrawl WHERE Status = 10 AND ArchiveState = @ArchiveState",
            parameters: new
            {
                ArchiveState = AwsArchiveState.ArchiveOnlineOnly,
            },
            transaction: transaction,
            flags: CommandFlags.None);

        // ToArray reads every row at once, so the objects deserialized below are the ones
        // returned.
        var results = connection.Query<WebsiteAuditCrawl>(query).ToArray();

        foreach (var result in results)
        {
            result?.DeserializeAll();
        }

        return results;
    }
}
