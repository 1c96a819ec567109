/*
 * Reports whether a project already has a crawl in progress. It counts WebsiteAuditCrawl rows for
 * the numeric audit id whose Status is in RunningStatuses.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatuses;

namespace Dalrotix.Api.Core.Projects.Queries;

public sealed class ProjectHasRunningCrawlQuery : IDatabaseQuery<bool>
{
    private readonly long _websiteAuditId;

    /// <summary>
    /// This takes the numeric WebsiteAudit id, not the UUID, so the caller must already have loaded
    /// the audit.
    /// </summary>
    public ProjectHasRunningCrawlQuery(long websiteAuditId)
    {
        _websiteAuditId = websiteAuditId;
    }

    public bool Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Any WebsiteAuditCrawl for this audit in a running status => a crawl is in progress.
        const string sql =
            """
                            SELECT COUNT(1)
                            FROM
                                WebsiteAuditCrawl
                            WHERE
                                WebsiteAuditId = @WebsiteAuditId
                                AND Status IN @States
            """;

        var count = connection.ExecuteScalar<long>(
            sql,
            new
            {
                WebsiteAuditId = _websiteAuditId,
                States = RunningStatuses,
            },
            transaction);

        // Any count of 1 or more, for example 2 concurrent running crawls, gives true; only 0
        // gives false.
        return count > 0;
    }
}
