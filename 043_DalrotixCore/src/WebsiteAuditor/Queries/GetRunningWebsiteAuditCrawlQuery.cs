/*
 * Returns the crawls in an active state, each with its audit's name joined in as WebsiteAuditName.
 * If none is active, a second query looks for a crawl with a pending pause, stop or cancel request
 * and returns at most one. An empty list means neither kind exists. Imported crawls are not
 * excluded here.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetRunningWebsiteAuditCrawlQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var activeStates = new List<WebsiteAuditorStatus> {
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.ResumeRequested,
            WebsiteAuditorStatus.Resuming
        };

        // The inner join drops any crawl that has no matching audit row. Dapper maps the aliased
        // Name column onto the crawl's WebsiteAuditName member by name.
        var audits = connection.Query<WebsiteAuditCrawl>("SELECT wac.*, wa.Name AS WebsiteAuditName " +
                                                      "FROM WebsiteAuditCrawl wac " +
                                                      "INNER JOIN WebsiteAudit wa ON wac.WebsiteAuditId = wa.Id " +
                                                      "WHERE wac.Status IN @States", new { States = activeStates }, transaction).ToImmutableList();

        // Active crawls take precedence: if even one is found, crawls in a requested state are
        // never looked at.
        if (!audits.IsEmpty) return audits;

        // If this list is all empty, do another lookup, but include the requested states
        activeStates = new List<WebsiteAuditorStatus> {
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.StopRequested,
            WebsiteAuditorStatus.CancelRequested,
        };

        // LIMIT 1 caps the fallback at one crawl, so two crawls in StopRequested still give a
        // one-item list.
        return connection.Query<WebsiteAuditCrawl>("SELECT wac.*, wa.Name AS WebsiteAuditName " +
                                                   "FROM WebsiteAuditCrawl wac " +
                                                   "INNER JOIN WebsiteAudit wa ON wac.WebsiteAuditId = wa.Id " +
                                                   "WHERE wac.Status IN @States " +
                                                   "LIMIT 1", new { States = activeStates }, transaction).ToImmutableList();
    }
}
