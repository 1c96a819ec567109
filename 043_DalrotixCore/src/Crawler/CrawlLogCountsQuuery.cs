/*
 * Builds a snapshot of crawl progress from two tables: queued PageToCrawl rows, optionally limited
 * to one CrawlDepth band picked by the constructor's depth value, plus per-status and total counts
 * of UrlResource rows. Execute runs three queries in the caller's transaction and fills one
 * CrawlCounts, whose fields stay zero when a status has no rows.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler
{
    class CrawlLogCountsQuuery :  IDatabaseQuery<CrawlLogCountsQuuery.CrawlCounts>
    {
        /// <summary>
        /// Picks the CrawlDepth band for the Remaining count; zero or negative adds no WHERE
        /// clause, so every queued row is counted.
        /// </summary>
        readonly int  _maximumDepth;

        public CrawlLogCountsQuuery(int maximumDepth)
        {
            _maximumDepth = maximumDepth;
        }

        public CrawlCounts Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = @" SELECT COUNT(0) FROM PageToCrawl ";

            var counts = new CrawlCounts();


            int queueMinCrawlDepth = 0;
            int queueMaxCrawlDepth = 0;
            string crawlDepthClause = string.Empty;

            if (_maximumDepth > 0)
            {
                
                // Only the exact values 500000000 through 1000000000, in steps of 100000000, pick
                // a band starting at that value; for example 700000000 yields CrawlDepth >=
                // 700000000 AND CrawlDepth < 800000000.
                if (_maximumDepth == 500000000)
                {
                    crawlDepthClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    queueMinCrawlDepth = 500000000;
                    queueMaxCrawlDepth = 600000000;
                }
                else if (_maximumDepth == 600000000)
                {
                    crawlDepthClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    queueMinCrawlDepth = 600000000;
                    queueMaxCrawlDepth = 700000000;
                }
                else if (_maximumDepth == 700000000)
                {
                    crawlDepthClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    queueMinCrawlDepth = 700000000;
                    queueMaxCrawlDepth = 800000000;
                }
                else if (_maximumDepth == 800000000)
                {
                    crawlDepthClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    queueMinCrawlDepth = 800000000;
                    queueMaxCrawlDepth = 900000000;
                }
                else if (_maximumDepth == 900000000)
                {
                    crawlDepthClause += " CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
                    queueMinCrawlDepth = 900000000;
                    queueMaxCrawlDepth = 1000000000;
                }
                else if (_maximumDepth == 1000000000)
                {
                    // The top value has no upper bound, so MaxDepth stays 0 and the clause leaves
                    // it out.
                    crawlDepthClause += " CrawlDepth >= @MinDepth";
                    queueMinCrawlDepth = 1000000000;
                }
                else
                {
                    // Any other positive value lands here and counts depths below 500000000, not
                    // below the given value: a maximumDepth of 3 still yields CrawlDepth <
                    // 500000000.
                    crawlDepthClause += " CrawlDepth < @MaxDepth";
                    queueMaxCrawlDepth = 500000000;
                }

                sql += " WHERE " + crawlDepthClause;
            }

            // Both parameters are always supplied, even when the clause names only one of them or
            // there is no clause at all.
            counts.Remaining = connection.ExecuteScalar<int>(sql, new { MinDepth = queueMinCrawlDepth, MaxDepth = queueMaxCrawlDepth }, transaction);

            // Returns one row per CrawlStatus present in UrlResource; a status with no case in the
            // switch below is read but not stored.
            var crawlStatuses = connection.Query<CrawlStatusCount>("SELECT CrawlStatus, COUNT(0) as Urls FROM UrlResource GROUP BY CrawlStatus", null, transaction);

            foreach (var crawlStatus in crawlStatuses)
            {
                switch (crawlStatus.CrawlStatus)
                {
                    case CrawlStatus.Success:
                        counts.Success = crawlStatus.Urls;
                        break;
                    case CrawlStatus.Redirect:
                        counts.Redirect = crawlStatus.Urls;
                        break;
                    case CrawlStatus.NotFound:
                        counts.NotFound = crawlStatus.Urls;
                        break;
                    case CrawlStatus.Error:
                        counts.Error = crawlStatus.Urls;
                        break;
                    case CrawlStatus.Forbidden:
                        counts.Forbidden = crawlStatus.Urls;
                        break;
                    case CrawlStatus.Timeout:
                        counts.Timeout = crawlStatus.Urls;
                        break;
                    case CrawlStatus.Disallowed:
                        counts.Disallowed = crawlStatus.Urls;
                        break;
                    case CrawlStatus.Excluded:
                        counts.Excluded = crawlStatus.Urls;
                        break;
                }
            }

            // Crawled counts every UrlResource row whatever its status, so it can exceed the sum
            // of the status fields.
            counts.Crawled = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource", null, transaction);

            return counts;
        }

        internal class CrawlCounts
        {
            public int Remaining { get; set; }

            public int Crawled { get; set; }

            public int Success { get; set; }

            public int Redirect { get; set; }

            public int NotFound { get; set; }

            public int Error { get; set; }
            
            public int Forbidden { get; set; }

            public int Timeout { get; set; }

            public int Disallowed { get; set; }

            public int Excluded { get; set; }
        }

        /// <summary>
        /// Dapper fills this by column name from the grouped rows, using the CrawlStatus column and
        /// the Urls alias.
        /// </summary>
        internal class CrawlStatusCount
        {
            public CrawlStatus CrawlStatus { get; set; }

            public int Urls { get; set; }
        }
    }
}
