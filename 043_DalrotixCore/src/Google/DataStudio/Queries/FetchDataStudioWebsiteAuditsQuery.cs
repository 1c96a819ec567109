/*
 * Loads website audit projects whose latest crawl id is above zero, sorted by name and optionally
 * limited to those with API access, then adds each scheduled project's interval to its name in
 * brackets.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing;
using Dalrotix.Core.Projects.Models;

namespace Dalrotix.Core.Google.DataStudio.Queries;

public sealed class FetchDataStudioWebsiteAuditsQuery : IDatabaseQuery<IEnumerable<Project>>
{
    private readonly bool _returnAllProjects;
        
    public FetchDataStudioWebsiteAuditsQuery(bool returnAllProjects)
    {
        _returnAllProjects = returnAllProjects;
    }

    public IEnumerable<Project> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Only a fixed fragment goes into the SQL. With returnAllProjects true, the WHERE clause
        // reads just "LatestWebsiteAuditCrawlId > 0".
        var filter = _returnAllProjects ? "" : "ApiAccess = 1 AND";

        // ToArray materialises the rows once, so the name changes below land on the same objects
        // that are returned. Passing the transaction runs the query inside the caller's
        // transaction.
        var projects = connection.Query<Project>($"SELECT Id, Name, Scheduled, ScheduledInterval FROM WebsiteAudit WHERE {filter} LatestWebsiteAuditCrawlId > 0 ORDER BY Name", transaction: transaction).ToArray();

        // Append interval to name, if scheduled.
        foreach (var project in projects.Where(p => p.Scheduled))
        {
            if (project.ScheduledInterval != null)
            {
                switch (project.ScheduledInterval.Value)
                {
                    case RecurrentAuditInterval.Daily:
                        project.Name += " [Daily]";
                        break;
                    case RecurrentAuditInterval.Weekly:
                        project.Name += " [Weekly]";
                        break;
                    case RecurrentAuditInterval.Monthly:
                        project.Name += " [Monthly]";
                        break;
                    case RecurrentAuditInterval.Quarterly:
                        project.Name += " [Quarterly]";
                        break;
                    // Fortnightly is labelled " [Bi-weekly]", so "Shop" becomes "Shop
                    // [Bi-weekly]". A null interval or a value with no case leaves the name as
                    // loaded.
                    case RecurrentAuditInterval.Fortnightly:
                        project.Name += " [Bi-weekly]";
                        break;
                }
            }
        }

        return projects;
    }
}
