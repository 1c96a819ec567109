/*
 * Counts PageToCrawl rows by whether CrawlStart is set, in one SQLite statement run on a command
 * the caller supplies. It returns the remaining, processed and total counts.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Crawler.PageScheduler.Queries;

public sealed class GetPageToCrawlCountsQuery : ISqliteQuery<GetPageToCrawlCountsQuery.PageToCrawlCounts>
{
    /// <summary>
    /// Description of this query as a name only.
    /// </summary>
    public string QueryName => "GetPageToCrawlCounts";

    /// <summary>
    /// SQLite evaluates IS NULL as 1 or 0, so SUM counts the matching rows. Coalesce turns the NULL
    /// that SUM gives on an empty table into 0. With three rows, two of them without a CrawlStart,
    /// the result is Remaining 2 and Crawled 1.
    /// </summary>
    static readonly string PageToCrawlCountsSql =
        "SELECT coalesce(SUM(CrawlStart IS NULL), 0) AS Remaining, coalesce(SUM(CrawlStart IS NOT NULL),0) AS Crawled FROM PageToCrawl;";

    public PageToCrawlCounts Execute(SqliteCommand command)
    {
        var pageToCrawlCounts = new PageToCrawlCounts();

        command.CommandText = PageToCrawlCountsSql;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader[0] != DBNull.Value)
            {
                pageToCrawlCounts.Remaining = reader.GetInt32(0);
            }

            if (reader[1] != DBNull.Value)
            {
                pageToCrawlCounts.Processed = reader.GetInt32(1);
            }

            // The aggregate returns a single row, so Total is set once, as Processed plus
            // Remaining.
            pageToCrawlCounts.Total = pageToCrawlCounts.Processed + pageToCrawlCounts.Remaining;
        }

        return pageToCrawlCounts;
    }

    public struct PageToCrawlCounts
    {
        public int Remaining { get; set; }

        public int Processed { get; set; }

        public int Total { get; set; }
    }
}
