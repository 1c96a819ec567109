/*
 * Loads every column of the first crawl whose Uuid equals the given string, or null if none does.
 * If the same Uuid appears twice, LIMIT 1 returns whichever row the database yields first.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditCrawlByUuidQuery(string websiteAuditCrawlUuid) : IDatabaseQuery<WebsiteAuditCrawl?>
{
    private readonly string _websiteAuditCrawlUuid = websiteAuditCrawlUuid;

    public WebsiteAuditCrawl? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE Uuid = @Uuid LIMIT 1", new { Uuid = _websiteAuditCrawlUuid }, transaction).FirstOrDefault();
    }
}
