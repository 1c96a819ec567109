/*
 * Fills the scheduled-URI cache with hashes from both UrlResource and PageToCrawl, so both crawled
 * pages and queued pages are in it, and always returns true.
 */
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Data;
using Dapper;

namespace Dalrotix.Core.Crawler.Queries
{
    public sealed class FetchCrawledUrlHashesQuery : IDatabaseQuery<bool>
    {
        private readonly IScheduledUriHashCache _scheduledUris;
        private readonly Action<int> _loadingScheduledUrls;

        public FetchCrawledUrlHashesQuery(IScheduledUriHashCache scheduledUris, Action<int> loadingScheduledUrls)
        {
            _scheduledUris = scheduledUris;
            _loadingScheduledUrls = loadingScheduledUrls;
        }

        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // One counter runs across both passes, so the progress figures are cumulative. With
            // 1500 UrlResource rows and 700 PageToCrawl rows, the callback receives 1000, then
            // 1500 at the end of the first pass, then 2000.
            var count = 0;

            // Do URLs
            foreach (var item in connection.Query<CrawledUrlHash>("SELECT UrlHash FROM UrlResource", transaction: transaction))
            {
                count++;
                if (count % 1000 == 0)
                {
                    _loadingScheduledUrls?.Invoke(count);
                }

                _scheduledUris.Add(item.UrlHash);
            }

            _loadingScheduledUrls?.Invoke(count);

            // Do pages to crawl
            foreach (var item in connection.Query<CrawledUrlHash>("SELECT UriHash as UrlHash FROM PageToCrawl", transaction: transaction))
            {
                count++;
                if (count % 1000 == 0)
                {
                    _loadingScheduledUrls?.Invoke(count);
                }

                _scheduledUris.Add(item.UrlHash);
            }

            return true;
        }
    }
}
