/*
 * Returns the newest non-imported crawl only when it is in one of five halted states (paused,
 * errored, interrupted, connection-interrupted or stopped). An older halted crawl is never
 * returned in place of a newer crawl in another state. The returned crawl has DeserializeAll
 * called on it first.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetRecentWebsiteAuditCrawlQuery : IDatabaseQuery<WebsiteAuditCrawl?>
{
    public WebsiteAuditCrawl? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus> {
            WebsiteAuditorStatus.Paused,
            WebsiteAuditorStatus.Errored,
            WebsiteAuditorStatus.Interrupted,
            WebsiteAuditorStatus.ConnectionInterrupted,
            WebsiteAuditorStatus.Stopped,
        };

        // When no non-imported row exists, MAX yields NULL, which arrives here as 0 and takes the
        // null return below.
        long latestId = connection.ExecuteScalar<long>("SELECT MAX(id) FROM WebsiteAuditCrawl WHERE Imported = 0", new { States = states }, transaction);

        if (latestId == 0)
        {
            return null;
        }
        
        // This re-reads that single row with the status filter applied. If the newest crawl is,
        // say, Running, no row comes back and the result is null.
        var query = "SELECT * FROM WebsiteAuditCrawl " +
                    "WHERE Id = @Id AND Imported = 0 " +
                    "AND Status IN @States " +
                    "ORDER BY Id DESC LIMIT 1";

        var crawl = connection.Query<WebsiteAuditCrawl>(query, new { Id = latestId, States = states }, transaction).FirstOrDefault();

        if (crawl is null)
        {
            return null;
        }

        // These are the same five states the SQL filtered on. DeserializeAll runs only on the
        // crawl that is about to be returned.
        switch (crawl.Status)
        {
            case WebsiteAuditorStatus.Paused:
            case WebsiteAuditorStatus.Stopped:
            case WebsiteAuditorStatus.Interrupted:
            case WebsiteAuditorStatus.Errored:
            case WebsiteAuditorStatus.ConnectionInterrupted:
                crawl?.DeserializeAll();
                return crawl;
            default:
                return null;
        }
    }
}
