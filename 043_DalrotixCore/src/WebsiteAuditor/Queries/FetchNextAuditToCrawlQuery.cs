/*
 * Picks the next crawl to start, or returns null when none fits. On the cloud, with concurrent
 * crawling on and a queue other than first in, first out, it walks Queued and ResumeRequested
 * crawls and returns the first whose clamped thread need fits the free threads. Otherwise it tries
 * interrupted crawls (cloud only), then ResumeRequested, then Queued, each by lowest Id, and
 * checks the same thread limit unless the running count is -1. The per-crawler-type thread cap is
 * injected and defaults to CrawlerHelper.MaximumThreads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchNextAuditToCrawlQuery : IDatabaseQuery<WebsiteAuditCrawl>
{
    private readonly DalrotixConfig _config;

    private readonly Settings _settings;

    private readonly int _currentlyRunningThreads;
    private readonly int _maximumAvailableThreads;

    /// <summary>
    /// Gives the thread cap for a crawler type; a crawl's own thread setting is clamped to this
    /// value.
    /// </summary>
    private readonly Func<CrawlerType, int> _instanceMaximumThreads;

    /// <summary>
    /// Supplies CrawlerHelper.MaximumThreads as the per-type cap; the other overload takes any cap
    /// function in its place.
    /// </summary>
    public FetchNextAuditToCrawlQuery(
        DalrotixConfig config,
        Settings settings,
        int currentlyRunningThreads,
        int maximumAvailableThreads)
        : this(
            config,
            settings,
            currentlyRunningThreads,
            maximumAvailableThreads,
            CrawlerHelper.MaximumThreads)
    {
    }

    public FetchNextAuditToCrawlQuery(
        DalrotixConfig config,
        Settings settings,
        int currentlyRunningThreads,
        int maximumAvailableThreads,
        Func<CrawlerType, int> instanceMaximumThreads)
    {
        _config = config;
        _settings = settings;
        _currentlyRunningThreads = currentlyRunningThreads;
        _maximumAvailableThreads = maximumAvailableThreads;
        _instanceMaximumThreads = instanceMaximumThreads;
    }

    public WebsiteAuditCrawl Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Concurrent path: cloud, a known running-thread count, concurrent crawling on and a
        // queue other than first in, first out.
        if (_config.IsCloud && _currentlyRunningThreads > -1 && _config.ConcurrentCrawling && _settings.ConcurrentAuditQueue != ConcurrentAuditQueue.FirstInFirstOut)
        {
            // Ordering by Status DESC puts the status with the higher stored value first; within
            // one status, lower Ids come first.
            const string query = @"SELECT * FROM WebsiteAuditCrawl
                                       WHERE Status IN @Statuses
                                       ORDER BY Status DESC, Id ASC";

            var audits = connection.Query<WebsiteAuditCrawl>(query, new
            {
                Statuses = new WebsiteAuditorStatus[]
                {
                    WebsiteAuditorStatus.Queued,
                    WebsiteAuditorStatus.ResumeRequested,
                },
            }, transaction);

            // A crawl that needs more threads than are free is passed over, so a later, smaller
            // crawl can start ahead of it.
            foreach (var audit in audits)
            {
                if (audit == null)
                {
                    continue;
                }

                // Settings must be deserialised before the thread check reads MaximumNumberThreads
                // and CrawlerType.
                audit.DeserializeAll();

                if (ThreadsRequiredAfterClamp(audit) <= _maximumAvailableThreads)
                {
                    return audit;
                }
            }

            // Null here means no candidate fits right now; the one-at-a-time lookups below are not
            // tried on this path.
            return null;
        }

        WebsiteAuditCrawl crawl = null;

        // Off the cloud this lookup is skipped, and ResumeRequested and then Queued are tried
        // directly.
        if (_config.IsCloud)
        {
            const string cloudQuery = "SELECT * FROM WebsiteAuditCrawl WHERE Status IN @Status ORDER BY Id LIMIT 1";
            var options = new List<WebsiteAuditorStatus>
            {
                WebsiteAuditorStatus.Interrupted,
                WebsiteAuditorStatus.ConnectionInterrupted,
            };
            crawl = connection.Query<WebsiteAuditCrawl>(cloudQuery, new { Status = options }, transaction).FirstOrDefault();
        }

        if (crawl == null)
        {
            const string query = @"SELECT * FROM WebsiteAuditCrawl
                                       WHERE Status = @Status
                                       ORDER BY Id LIMIT 1";
            // The same query text serves both statuses. ResumeRequested is tried first, so resumed
            // crawls start ahead of newly queued ones.
            crawl = connection.Query<WebsiteAuditCrawl>(query, new { Status = WebsiteAuditorStatus.ResumeRequested }, transaction).FirstOrDefault();

            if (crawl == null)
            {
                crawl = connection.Query<WebsiteAuditCrawl>(query, new { Status = WebsiteAuditorStatus.Queued }, transaction).FirstOrDefault();

                if (crawl == null)
                {
                    return null;
                }
            }
        }
        
        crawl.DeserializeAll();

        // A running-thread count of -1 turns off the thread check, and the crawl found is returned
        // as it is.
        if (_currentlyRunningThreads == -1)
        {
            return crawl;
        }

        // check that there's enough threads available to run this audit (after clamp)
        if (ThreadsRequiredAfterClamp(crawl) <= _maximumAvailableThreads)
        {
            return crawl;
        }

        // Only the single candidate found is checked; if it needs too many threads, null is
        // returned without looking at the next crawl.
        return null;
    }

    /// <summary>
    /// Example: MaximumNumberThreads 16 with a cap of 8 for the crawl's type gives 8 threads
    /// needed, so with 10 available the crawl fits.
    /// </summary>
    private int ThreadsRequiredAfterClamp(WebsiteAuditCrawl websiteAuditCrawl)
    {
        return Math.Min(
            websiteAuditCrawl.Settings.MaximumNumberThreads,
            _instanceMaximumThreads(websiteAuditCrawl.Settings.CrawlerType));
    }
}
