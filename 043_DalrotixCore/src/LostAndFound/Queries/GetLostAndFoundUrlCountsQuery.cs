/*
 * Counts the URLs of one crawl in a SQLite lost-and-found database, grouped by state. Each Execute
 * call opens its own connection, aggregates the LostAndFoundUrl rows for the crawl id and maps the
 * single result row onto LostAndFoundUrlCounts; any failure yields null instead of an exception.
 */
using Dapper;
using Dalrotix.Core.LostAndFound;
using System;

namespace Dalrotix.Core.LostAndFound.Queries
{
    public sealed class GetLostAndFoundUrlCountsQuery
    {
        private readonly long _websiteAuditCrawlId;
        private readonly string _lostAndFoundDbPath;

        public GetLostAndFoundUrlCountsQuery(long websiteAuditCrawlId, string lostAndFoundDbPath)
        {
            _websiteAuditCrawlId = websiteAuditCrawlId;
            _lostAndFoundDbPath = lostAndFoundDbPath ?? throw new ArgumentNullException(nameof(lostAndFoundDbPath));
        }

        public LostAndFoundUrlCounts? Execute()
        {
            try
            {
                using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_lostAndFoundDbPath}");
                connection.Open();

                // Rows whose state is not 0, 2 or 4 add only to TotalCount; for example, states 0,
                // 0, 2, 3 give Remained 2, New 1, Missing 0, Total 4.
                const string sql = @"SELECT
    SUM(CASE WHEN LostAndFoundState = 0 THEN 1 ELSE 0 END) AS RemainedCount,
    SUM(CASE WHEN LostAndFoundState = 2 THEN 1 ELSE 0 END) AS NewCount,
    SUM(CASE WHEN LostAndFoundState = 4 THEN 1 ELSE 0 END) AS MissingCount,
    COUNT(*) AS TotalCount
FROM LostAndFoundUrl
WHERE CurrentWebsiteAuditCrawlId = @CrawlId";

                // An aggregate without GROUP BY returns exactly one row even when no rows match
                // the crawl id.
                return connection.QuerySingleOrDefault<LostAndFoundUrlCounts>(
                    sql,
                    new { CrawlId = _websiteAuditCrawlId });
            }
            catch (Exception)
            {
                // Database might not exist or be corrupted
                return null;
            }
        }
    }

    public sealed class LostAndFoundUrlCounts
    {
        public int RemainedCount { get; set; }
        public int NewCount { get; set; }
        public int MissingCount { get; set; }
        public int TotalCount { get; set; }
    }
}
