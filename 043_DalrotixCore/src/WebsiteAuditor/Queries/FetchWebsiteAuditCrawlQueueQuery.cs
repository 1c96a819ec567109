/*
 * Returns crawls in any of fourteen listed states, from initializing and running through paused,
 * queued, scheduled, interrupted and errored, created within the last 14 days and sorted by
 * Scheduled and then Status.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditCrawlQueueQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
{
    public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var states = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.Paused,
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.ResumeRequested,
            WebsiteAuditorStatus.Resuming,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.Queued,
            WebsiteAuditorStatus.Scheduled,
            WebsiteAuditorStatus.StopRequested,
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.Interrupted,
            WebsiteAuditorStatus.ConnectionInterrupted,
            WebsiteAuditorStatus.Errored,
        };

        // Created must be strictly later than the cutoff. DateTime.Today has no time part, so the
        // cutoff is midnight fourteen days before the current day, whatever the time of the run.
        const string query = @"SELECT * FROM WebsiteAuditCrawl WHERE Status in @States AND Created > @Date ORDER BY Scheduled, Status";

        // No paging is applied; every matching crawl is returned in one immutable list.
        var crawls = connection.Query<WebsiteAuditCrawl>(
            query,
            new { States = states, Date = DateTime.Today.AddDays(-14) },
            transaction);

        return crawls.ToImmutableList();
    }
}
