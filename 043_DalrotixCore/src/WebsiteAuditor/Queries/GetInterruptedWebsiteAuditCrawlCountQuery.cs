/*
 * Counts non-imported crawls whose status is Interrupted or ConnectionInterrupted, across all
 * audits or, when a positive audit id is given, for that audit only.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetInterruptedWebsiteAuditCrawlCountQuery : IDatabaseQuery<int>
{
    private readonly long _websiteAuditId;

    public GetInterruptedWebsiteAuditCrawlCountQuery(long websiteAuditId = 0)
    {
        _websiteAuditId = websiteAuditId;
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Interrupted,
            WebsiteAuditorStatus.ConnectionInterrupted
        };

        // The SQL is built in pieces: each fragment ends with AND, so the next appended condition
        // completes it, and the status clause must come last. With the default id of 0, the audit
        // condition is skipped.
        var sql = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Imported = 0 AND ";

        if (_websiteAuditId > 0)
        {
            sql += " WebsiteAuditId = @WebsiteAuditId AND ";
        }

        sql += " Status IN @States";

        var count = connection.ExecuteScalar<int>(sql, new
        {
            States = states,
            WebsiteAuditId = _websiteAuditId
        }, commandType: CommandType.Text, transaction: transaction);

        return count;
    }
}
