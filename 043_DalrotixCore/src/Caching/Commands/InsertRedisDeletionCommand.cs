/*
 * Schedules a Redis deletion for a crawl by dropping that crawl's rows whose DeletedAt is still
 * null and then inserting a new row with the given CreatedAt and DeleteAt. Both statements run as
 * one batch inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Commands;

/// <summary>
/// Represents a command to insert a RedisDeletion record for a WebsiteAuditCrawl.
/// </summary>
public sealed class InsertRedisDeletionCommand(long websiteAuditCrawlId, DateTime createdAt, DateTime deleteAt) : IDatabaseCommand
{
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The delete runs first so that scheduling again replaces the unfinished row instead of
        // adding another; rows with DeletedAt set are kept.
        const string sql = @"
DELETE FROM RedisDeletion WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId AND DeletedAt IS NULL;
INSERT INTO RedisDeletion (WebsiteAuditCrawlId, CreatedAt, DeleteAt)
VALUES (@WebsiteAuditCrawlId, @CreatedAt, @DeleteAt)";

        var parameters = new
        {
            WebsiteAuditCrawlId = websiteAuditCrawlId,
            CreatedAt = createdAt,
            DeleteAt = deleteAt
        };

        var commandDefinition = new CommandDefinition(sql, parameters, transaction, flags: CommandFlags.Buffered);
        
        connection.Execute(commandDefinition);
    }
}
