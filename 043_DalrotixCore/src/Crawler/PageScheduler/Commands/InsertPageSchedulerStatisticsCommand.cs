/*
 * Opens a new PageSchedulerStatistics row for a given crawl stage, with zeroed counters and with
 * StartTime and EndTime both set to the current local time.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Data;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands;

public sealed class InsertPageSchedulerStatisticsCommand : ISqliteCommand<int>
{
    public string CommandName => "InsertPageSchedulerStatistics";
    private readonly int _schedulerCrawlStage;

    /// <summary>
    /// The internal and external scheduled and crawled counts fall back to their DEFAULT 0. Because
    /// StartTime equals EndTime, the new row starts with TotalTime 0 and a NULL UrlsPerSecond.
    /// </summary>
    private static readonly string InsertPageSchedulerStatisticsSql =
        /*lang=sql*/
        """
        INSERT INTO PageSchedulerStatistics (SchedulerCrawlStage, InternalAvgTimeToFirstByte, ExternalAvgTimeToFirstByte, Crawled, Scheduled, StartTime, EndTime)
        VALUES (@SchedulerCrawlStage, 0, 0, 0, 0, datetime('now','localtime'), datetime('now','localtime'))
        """;
    
    public InsertPageSchedulerStatisticsCommand(SchedulerCrawlStage schedulerCrawlStage)
    {
        // Kept as an integer because the stage is bound to an INTEGER parameter.
        _schedulerCrawlStage = schedulerCrawlStage.ToInt();
    }
    
    public int Execute(SqliteCommand command)
    {
        var schedulerCrawlStage = SqliteDatabaseHelper.CreateIntegerCommandParameter("@SchedulerCrawlStage");
        schedulerCrawlStage.Value = _schedulerCrawlStage;
        command.Parameters.Add(schedulerCrawlStage);
        
        command.CommandText = InsertPageSchedulerStatisticsSql;
        return command.ExecuteNonQuery();
    }
}
