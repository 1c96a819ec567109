/*
 * Finds the Finished crawl of the same audit that comes just before a given crawl, or null if
 * there is none.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetPreviousWebsiteAuditCrawlQuery(long websiteAuditId, long currentCrawlId) : IDatabaseQuery<WebsiteAuditCrawl?>
{
    private readonly long _websiteAuditId = websiteAuditId;
    private readonly long _currentCrawlId = currentCrawlId;

    public WebsiteAuditCrawl? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Requiring Id below the current crawl and sorting by Id descending picks the highest
        // earlier Finished Id. For example, with current crawl 42 and finished crawls 40 and 35,
        // the result is 40.
        const string query = "SELECT * FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status = @Status " +
                             "AND Id < @CurrentCrawlId ORDER BY Id DESC LIMIT 1";

        return connection.Query<WebsiteAuditCrawl>(query, new { WebsiteAuditId = _websiteAuditId, Status = WebsiteAuditorStatus.Finished, CurrentCrawlId = _currentCrawlId }, transaction).FirstOrDefault();
    }
}
