/*
 * Reads every crawl of one audit whose status is Finished, newest Id first and with no paging, and
 * returns them as an immutable list.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchCompletedWebsiteAuditCrawlsQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    private readonly long _websiteAuditId;

    public FetchCompletedWebsiteAuditCrawlsQuery(long websiteAuditId)
    {
        _websiteAuditId = websiteAuditId;
    }

    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string query = @"SELECT * FROM WebsiteAuditCrawl
                        WHERE WebsiteAuditId = @WebsiteAuditId AND Status = @Status
                        ORDER BY Id DESC";

        // The audit id and the Finished status are both bound as parameters, and the command runs
        // inside the caller's transaction.
        var command = new CommandDefinition(query, new { WebsiteAuditId = _websiteAuditId, Status = WebsiteAuditorStatus.Finished }, transaction);

        return connection.Query<WebsiteAuditCrawl>(command).ToImmutableList();
    }
}
