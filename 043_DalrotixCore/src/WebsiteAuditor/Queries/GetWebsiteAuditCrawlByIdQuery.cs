/*
 * Loads every column of the crawl with the given Id, or null when no row matches. Unlike the
 * recent-crawl lookup, it does not call DeserializeAll on the result.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditCrawlByIdQuery(long websiteAuditCrawlId) : IDatabaseQuery<WebsiteAuditCrawl?>
{
    private readonly long _websiteAuditCrawlId = websiteAuditCrawlId;

    public WebsiteAuditCrawl? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE Id = @Id LIMIT 1", new { Id = _websiteAuditCrawlId }, transaction).FirstOrDefault();
    }
}
