/*
 * Creates the PageSchedulerStatistics table if it does not exist. Each row holds one scheduler
 * run: crawl and schedule counters, time-to-first-byte averages, and start and end times, from
 * which SQLite derives throughput and duration columns.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands;

public sealed class CreatePageSchedulerStatisticsTableCommand : ISqliteCommand<int>
{
    public string CommandName => "CreatePageSchedulerStatisticsTable";
    
    /// <summary>
    /// UrlsPerSecond and TotalTime are generated columns that turn the JulianDay difference into
    /// seconds. For example, Crawled 50 with StartTime 10:00:00 and EndTime 10:00:10 gives 10 s, so
    /// UrlsPerSecond is 5.00 and TotalTime is 10. When the two times are equal the divisor is 0,
    /// and SQLite yields NULL.
    /// </summary>
    private static readonly string CreatePageSchedulerStatisticsTableSql =
        /*lang=sql*/
        """
        CREATE TABLE IF NOT EXISTS PageSchedulerStatistics
        (
             Id                         INTEGER PRIMARY KEY AUTOINCREMENT,
             SchedulerCrawlStage        INTEGER DEFAULT 0,
             UrlsPerSecond              REAL AS (ROUND(CAST(Cast(Crawled AS REAL)/Cast((JulianDay(EndTime) - JulianDay(StartTime)) * 24 * 60 * 60 AS REAL) AS REAL), 2)),
             InternalAvgTimeToFirstByte REAL DEFAULT 0,
             ExternalAvgTimeToFirstByte REAL DEFAULT 0,
             Crawled                    INTEGER DEFAULT 0,
             InternalCrawled            INTEGER DEFAULT 0,
             ExternalCrawled            INTEGER DEFAULT 0,
             Scheduled                  INTEGER DEFAULT 0,
             InternalScheduled          INTEGER DEFAULT 0,
             ExternalScheduled          INTEGER DEFAULT 0,
             StartTime                  INTEGER DEFAULT 0,
             EndTime                    INTEGER DEFAULT 0,
             TotalTime                  INTEGER AS (Cast((JulianDay(EndTime) - JulianDay(StartTime)) * 24 * 60 * 60 AS INTEGER))
        );
        """;

    public int Execute(SqliteCommand command)
    {
        command.CommandText = CreatePageSchedulerStatisticsTableSql;
        return command.ExecuteNonQuery();
    }
}
