/*
 * Counts one audit's crawls, leaving out those being cancelled or deleted. Unlike most crawl
 * counts here, it includes imported crawls.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditCrawlsCountQuery(long websiteAuditId) : IDatabaseQuery<int>
{
    private readonly long _websiteAuditId = websiteAuditId;

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper expands this array into the NOT IN list. For example, an audit with three
        // finished crawls and one Cancelled crawl counts 3.
        WebsiteAuditorStatus[] statuses = {
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.Cancelled,
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        var queryString = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status NOT IN @Statuses";

        return connection.ExecuteScalar<int>(queryString, new { WebsiteAuditId = _websiteAuditId, Statuses = statuses }, transaction);
    }
}
