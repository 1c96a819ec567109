/*
 * Maps a set of crawl ids to the ids of the audits they belong to, using a single IN query on
 * WebsiteAuditCrawl.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditsIdsQuery : IDatabaseQuery<IImmutableList<long>>
{
    private readonly IList<long> _websiteAuditCrawlIds;

    public FetchWebsiteAuditsIdsQuery(IList<long> websiteAuditCrawlIds)
    {
        _websiteAuditCrawlIds = websiteAuditCrawlIds;
    }

    public IImmutableList<long> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var statuses = new List<WebsiteAuditorStatus>();
        
        statuses.Add(WebsiteAuditorStatus.DeleteRequested);
        statuses.Add(WebsiteAuditorStatus.Deleting);
        
        // One value comes back per matching crawl, so two crawls of the same audit yield its id
        // twice; a crawl id with no row adds nothing.
        return connection.Query<long>("SELECT WebsiteAuditId\r\nFROM WebsiteAuditCrawl\r\nWHERE Id IN @WebsiteAuditCrawlIds", new
        {
            WebsiteAuditCrawlIds = _websiteAuditCrawlIds
        }, commandType: CommandType.Text, transaction: transaction).ToImmutableList();
    }
}
