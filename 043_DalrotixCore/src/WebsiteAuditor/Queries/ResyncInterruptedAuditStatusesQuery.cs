/*
 * Returns one non-imported crawl whose Status is Interrupted or ConnectionInterrupted, or null
 * when none exists. The SQL has no ORDER BY, so the database decides which matching row comes
 * first.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class ResyncInterruptedAuditStatusesQuery : IDatabaseQuery<WebsiteAuditCrawl>
{
    public WebsiteAuditCrawl Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var interruptedStatuses = new[]
        {
            WebsiteAuditorStatus.Interrupted,
            WebsiteAuditorStatus.ConnectionInterrupted
        };

        const string statement = "SELECT * FROM WebsiteAuditCrawl WHERE Imported = 0 AND Status IN @InterruptedStatuses";

        var audit = connection.Query<WebsiteAuditCrawl>(statement, new { InterruptedStatuses = interruptedStatuses }, transaction).FirstOrDefault();
        return audit;
    }
}
