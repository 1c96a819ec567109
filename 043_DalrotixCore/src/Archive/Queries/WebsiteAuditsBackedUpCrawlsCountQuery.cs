/*
 * Returns how many of one audit's finished crawls are already backed up, using a single COUNT
 * query.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Archive.Queries;

/// <summary>
/// Counts one audit's finished crawls that are in the BackedUp state.
/// </summary>
internal sealed class WebsiteAuditsBackedUpCrawlsCountQuery : IDatabaseQuery<int>
{
    private readonly long _websiteAuditId;

    public WebsiteAuditsBackedUpCrawlsCountQuery(long websiteAuditId)
        => _websiteAuditId = websiteAuditId;

    public int Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        // Runs within the caller's transaction, unlike the finished-count query, which passes
        // null.
        var query = new CommandDefinition(
            commandText: "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status = 10 AND ArchiveState = @ArchiveState",
            parameters: new { WebsiteAuditId = _websiteAuditId, ArchiveState = AwsArchiveState.BackedUp },
            transaction: transaction,
            flags: CommandFlags.None);

        // ExecuteScalar reads the single COUNT value and converts it to int.
        return connection.ExecuteScalar<int>(query);
    }
}
