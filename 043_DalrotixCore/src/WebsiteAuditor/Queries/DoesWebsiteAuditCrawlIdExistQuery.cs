/*
 * Answers whether a WebsiteAuditCrawl row with the given Id exists by counting the matching rows
 * inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public class DoesWebsiteAuditCrawlIdExistQuery : IDatabaseQuery<bool>
{
    private readonly int _websiteAuditCrawlId;
        
    public DoesWebsiteAuditCrawlIdExistQuery(int websiteAuditCrawlId)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public bool Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var exists = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Id = @Id", new { Id = _websiteAuditCrawlId }, transaction);

        // Any count above zero gives true, and an unknown Id counts 0 and gives false.
        return exists > 0;
    }
}
