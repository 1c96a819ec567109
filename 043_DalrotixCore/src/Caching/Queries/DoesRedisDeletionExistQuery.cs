using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Queries;

/// <summary>
/// Represents a query to check whether a RedisDeletion record exists for a given WebsiteAuditCrawlId.
/// </summary>
public sealed class DoesRedisDeletionExistQuery(long websiteAuditCrawlId) : IDatabaseQuery<bool>
{
    public bool Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = 
            """
            SELECT COUNT(0) FROM RedisDeletion WHERE WebsiteAuditCrawlId = @WebsiteAuditCrawlId
            """;
            
        // The parameter name must match @WebsiteAuditCrawlId in the SQL.
        var command = new CommandDefinition(sql, new { WebsiteAuditCrawlId = websiteAuditCrawlId }, transaction, flags: CommandFlags.Buffered);
        
        var count = connection.ExecuteScalar<int>(command);
        
        // Any number of rows for the crawl, including already deleted ones, counts as existing.
        return count > 0;
    }
}
