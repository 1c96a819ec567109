/*
 * Loads the hash of every UrlResource row into the scheduled-URI cache, reports progress through
 * an optional callback, and always returns true.
 */
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Data;
using Dapper;

namespace Dalrotix.Core.Crawler.Queries
{
    public sealed class FetchCrawledUrlHashesOnlyQuery : IDatabaseQuery<bool>
    {
        private readonly IScheduledUriHashCache _scheduledUris;
        private readonly Action<int> _loadingScheduledUrls;

        public FetchCrawledUrlHashesOnlyQuery(IScheduledUriHashCache scheduledUris, Action<int> loadingScheduledUrls)
        {
            _scheduledUris = scheduledUris;
            _loadingScheduledUrls = loadingScheduledUrls;
        }

        public bool Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            int count = 0;

            // URLs already resolved (have a row in UrlResource)
            foreach (var item in connection.Query<CrawledUrlHash>("SELECT UrlHash FROM UrlResource", transaction: transaction))
            {
                count++;
                // Progress is reported every 1000 rows and once more at the end with the full
                // total. For 2500 rows the callback gets 1000, 2000, then 2500; for zero rows it
                // still gets 0.
                if (count % 1000 == 0)
                {
                    _loadingScheduledUrls?.Invoke(count);
                }

                _scheduledUris.Add(item.UrlHash);
            }

            _loadingScheduledUrls?.Invoke(count);

            return true;
        }
    }
}
