/*
 * Fetches the newest crawl of one audit whose status is at or below Finished in the enum's numeric
 * order, and returns the default value when no crawl matches.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetLatestWebsiteAuditCrawlByIdQuery : IDatabaseQuery<WebsiteAuditCrawl>
{
    private readonly long _websiteAuditId;

    public GetLatestWebsiteAuditCrawlByIdQuery(long websiteAuditId)
    {
        _websiteAuditId = websiteAuditId;
    }

    public WebsiteAuditCrawl Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Status <= @Status compares the enum's integer value, so which statuses qualify depends
        // on their order in WebsiteAuditorStatus; ORDER BY Id DESC with LIMIT 1 picks the crawl
        // with the highest Id.
        var websiteAuditCrawl = connection.Query<WebsiteAuditCrawl>(
                "SELECT * FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status <= @Status ORDER BY Id DESC LIMIT 1",
                new { WebsiteAuditId = _websiteAuditId, Status = WebsiteAuditorStatus.Finished },
                commandType: CommandType.Text,
                transaction: transaction)
            .FirstOrDefault();

        return websiteAuditCrawl;
    }
}
