/*
 * Removes all RedisDeletion rows for one crawl id, pending or finished, as a Dapper command run on
 * the caller's connection and transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Commands;

/// <summary>
/// Represents a command to delete a RedisDeletion record by its associated WebsiteAuditCrawlId.
/// </summary>
public class DeleteRedisDeletionCommand(long websiteAuditCrawlId) : IDatabaseCommand
{
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = 
            """
            DELETE FROM RedisDeletion WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId
            """;

        var parameters = new { WebsiteAuditCrawlId = websiteAuditCrawlId };

        var commandDefinition = new CommandDefinition(sql, parameters, transaction, flags: CommandFlags.Buffered);
        
        // Finding no matching rows is not an error, and the affected-row count that Dapper returns
        // is discarded.
        connection.Execute(commandDefinition);
    }
}
