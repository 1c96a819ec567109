/*
 * Sums the MaximumNumberThreads settings of all crawls in an active state. A nested private query
 * loads just each crawl's Id and serialized settings, and the static method rebuilds each settings
 * object before adding up the thread counts. For example, crawls set to 4 and 8 threads give 12.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public static class GetRunningWebsiteAuditCrawlThreadCount
{
    public static int GetThreadCount(IMainDatabaseSession mainDatabaseSession)
    {
        var crawls = mainDatabaseSession.Query(new GetRunningWebsiteAuditCrawlThreadCountQuery());

        // Returns 0 when the query result is null or has no crawls.
        if (crawls is null || crawls.Count == 0)
        {
            return 0;
        }

        var count = 0;
        foreach (var crawl in crawls)
        {
            // If a crawl's settings can't be built, the failure is logged with the crawl Id and a
            // default settings object is used. That crawl adds the default thread count instead of
            // failing the whole sum.
            try
            {
                crawl.Settings = WebsiteAuditCrawlSettings.Create(crawl);
            }
            catch (Exception exception)
            {
                WebsiteAuditCrawlSettings.TryLogSettingsFailure(exception, nameof(GetThreadCount), crawl.Id, null);
                crawl.Settings = new WebsiteAuditCrawlSettings();
            }

            count += crawl.Settings.MaximumNumberThreads;
        }

        return count;
    }

    private sealed class GetRunningWebsiteAuditCrawlThreadCountQuery : IDatabaseQuery<IImmutableList<WebsiteAuditCrawl>>
    {
        public IImmutableList<WebsiteAuditCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var activeStates = new List<WebsiteAuditorStatus> {
                WebsiteAuditorStatus.Initializing,
                WebsiteAuditorStatus.Starting,
                WebsiteAuditorStatus.Running,
                WebsiteAuditorStatus.Resuming
            };

            // Only Id and SerializedSettings are selected, so every other member of these crawls
            // keeps its default. Unlike the running-crawl lookup, ResumeRequested is not in the
            // state list and imported rows are not excluded.
            return connection.Query<WebsiteAuditCrawl>("SELECT Id, SerializedSettings FROM WebsiteAuditCrawl WHERE Status IN @States", new { States = activeStates }, transaction).ToImmutableList();
        }
    }
}
