/*
 * Loads stored URL hashes into shared in-memory sets before a crawl continues. Hashes from
 * UrlResource go into both the processed set and the repository, and queued PageToCrawl hashes go
 * into the repository only when not already processed. A progress callback gets a running row
 * count shared across both loops.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls;

namespace Dalrotix.Core.Crawler
{
    class FetchCrawledUrlHashesQuery : IDatabaseQuery<bool> 
    {
        readonly InMemoryCrawledUrlHashRepository _crawledUrls;

        readonly ConcurrentHashSet<long> _processedUrls;

        readonly System.Action<int> _loadingScheduledUrls;

        public FetchCrawledUrlHashesQuery(InMemoryCrawledUrlHashRepository crawledUrls, ConcurrentHashSet<long> processedUrls, System.Action<int> loadingScheduledUrls)
        {
            _crawledUrls = crawledUrls;
            _processedUrls = processedUrls;
            _loadingScheduledUrls = loadingScheduledUrls;
        }

        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var i = 0;
            var crawled = connection.Query<CrawledUrlHash>("SELECT UrlHash FROM UrlResource", null, transaction);
            foreach (var item in crawled)
            {
                i++;
                // Reports every 1000 rows; with 2500 stored rows the callback sees 1000, 2000,
                // then 2500 after this loop, and the queue loop continues counting from 2500, so
                // its next report is at 3000.
                if (i % 1000 == 0)
                {
                    _loadingScheduledUrls?.Invoke(i);
                }

                _processedUrls.Add(item.UrlHash);
                _crawledUrls.CrawledUrls.Add(item.UrlHash);
            }

            _loadingScheduledUrls?.Invoke(i);

             var queued = connection.Query<CrawledUrlHash>("SELECT UriHash as UrlHash FROM PageToCrawl", null, transaction);
            foreach (var item in queued)
            {
                i++;

                if (i % 1000 == 0)
                {
                    _loadingScheduledUrls?.Invoke(i);
                }

                // The processed set was filled by the first loop, so the check skips queued hashes
                // that are already stored.
                if (!_processedUrls.Contains(item.UrlHash))
                    _crawledUrls.CrawledUrls.Add(item.UrlHash);
            }
        
            // Always returns true once both result sets have been read.
            return true;
        }
    }
}
