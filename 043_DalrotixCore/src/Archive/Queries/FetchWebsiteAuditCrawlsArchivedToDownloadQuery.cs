/*
 * Loads every WebsiteAuditCrawl whose ArchiveState is Download inside the caller's transaction. It
 * runs DeserializeAll on each row before returning them.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Archive.Queries;

/// <summary>
/// Returns crawls in the Download state. There is no Status filter, so unfinished crawls are
/// included too.
/// </summary>
internal sealed class FetchWebsiteAuditCrawlsArchivedToDownloadQuery : IDatabaseQuery<IEnumerable<WebsiteAuditCrawl>>
{
    public IEnumerable<WebsiteAuditCrawl> Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        var query = new CommandDefinition(
            commandText: "SELECT * FROM WebsiteAuditCrawl WHERE ArchiveState = @ArchiveState",
            parameters: new { ArchiveState = AwsArchiveState.Download },
            transaction: transaction,
            flags: CommandFlags.Buffered);

        // CommandFlags.Buffered materialises the rows into a list, so the deserialised objects
        // returned are the same ones the loop mutated.
        var results = connection.Query<WebsiteAuditCrawl>(query);

        foreach (var result in results)
        {
            // Null rows are skipped by the null-conditional call.
            result?.DeserializeAll();
        }

        return results;
    }
}
