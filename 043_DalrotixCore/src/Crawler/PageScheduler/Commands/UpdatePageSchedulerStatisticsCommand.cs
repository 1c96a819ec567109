/*
 * Writes the scheduler's current counters and averages to its existing PageSchedulerStatistics
 * row, identified by the logger's Id. Each Execute builds eleven new parameters and fills them
 * from the logger, plus the current local time as EndTime. It adds them to the supplied command
 * and runs a single UPDATE. It returns the number of rows changed, which is 0 when no row has that
 * Id.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Data;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands
{
    /// <inheritdoc cref="ISqliteCommand{TResult}" />
    public sealed class UpdatePageSchedulerStatisticsCommand : ISqliteCommand<int>
    {
        /// <summary>
        /// Source of every value written, including the Id that selects the row.
        /// </summary>
        private readonly PageSchedulerLogger _pageSchedulerLogger;

        /// <inheritdoc />
        public string CommandName => "UpdatePageSchedulerStatistics";

        public UpdatePageSchedulerStatisticsCommand(PageSchedulerLogger pageSchedulerLogger) =>
            _pageSchedulerLogger = pageSchedulerLogger;

        /// <inheritdoc />
        public int Execute(SqliteCommand command)
        {
            // Parameters are created anew on each call instead of being shared, so nothing from
            // one run carries into another; their names must match the placeholders in the SQL
            // below.
            var idParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@Id");
            var schedulerCrawlStageParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@SchedulerCrawlStage");
            var scheduledParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@Scheduled");
            var internalScheduledParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalScheduled");
            var externalScheduledParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@ExternalScheduled");
            var crawledParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@Crawled");
            var internalCrawledParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@InternalCrawled");
            var externalCrawledParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@ExternalCrawled");
            var internalAvgTimeToFirstByteParameter = SqliteDatabaseHelper.CreateDoubleCommandParameter("@InternalAvgTimeToFirstByte");
            var externalAvgTimeToFirstByteParameter = SqliteDatabaseHelper.CreateDoubleCommandParameter("@ExternalAvgTimeToFirstByte");
            // EndTime is the local time at execution, DateTime.Now rather than UTC, stored through
            // the date-time-as-int helper.
            var endTimeParameter = SqliteDatabaseHelper.CreateDateTimeAsIntCommandParameter("@EndTime");

            // Set the Id parameter value
            idParameter.Value = _pageSchedulerLogger.Id;

            // Set the SchedulerCrawlStage parameter value
            schedulerCrawlStageParameter.Value = _pageSchedulerLogger.SchedulerCrawlStage.ToInt();

            // Set the Scheduled parameter value
            scheduledParameter.Value = _pageSchedulerLogger.TotalScheduled;

            // Additional fields: TotalInternalScheduled
            internalScheduledParameter.Value = _pageSchedulerLogger.TotalInternalScheduled;

            // Additional fields: TotalExternalScheduled
            externalScheduledParameter.Value = _pageSchedulerLogger.TotalExternalScheduled;

            // Set the Crawled parameter value
            crawledParameter.Value = _pageSchedulerLogger.TotalCrawled;

            // Additional fields: TotalInternalCrawled
            internalCrawledParameter.Value = _pageSchedulerLogger.TotalInternalCrawled;

            // Additional fields: TotalExternalCrawled
            externalCrawledParameter.Value = _pageSchedulerLogger.TotalExternalCrawled;

            // Additional fields: Average time to first byte
            internalAvgTimeToFirstByteParameter.Value = _pageSchedulerLogger.InternalAvgTimeToFirstByte;
            // Internal and external averages go to separate columns, so each group keeps its own
            // time-to-first-byte figure rather than a combined one.
            externalAvgTimeToFirstByteParameter.Value = _pageSchedulerLogger.ExternalAvgTimeToFirstByte;

            // Set the EndTime parameter value
            endTimeParameter.Value = DateTime.Now;

            // Add the command parameters to the command
            command.Parameters.Add(idParameter);
            // The order of these Add calls does not affect binding, since values are matched to
            // placeholders by name.
            command.Parameters.Add(schedulerCrawlStageParameter);
            command.Parameters.Add(scheduledParameter);
            command.Parameters.Add(internalScheduledParameter);
            command.Parameters.Add(externalScheduledParameter);
            command.Parameters.Add(crawledParameter);
            command.Parameters.Add(internalCrawledParameter);
            command.Parameters.Add(externalCrawledParameter);
            command.Parameters.Add(internalAvgTimeToFirstByteParameter);
            command.Parameters.Add(externalAvgTimeToFirstByteParameter);
            command.Parameters.Add(endTimeParameter);

            // A single UPDATE filtered by Id, so the returned count is 0 or the number of rows
            // carrying that Id.
            command.CommandText = UpdatePageSchedulerStatisticsSql;
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Every statistic column is overwritten on each run, so the row holds the latest snapshot
        /// rather than a running sum; this statement never inserts, so a row with the Id must
        /// already exist for anything to change.
        /// </summary>
        private static readonly string UpdatePageSchedulerStatisticsSql =
            @"UPDATE PageSchedulerStatistics 
SET 
    SchedulerCrawlStage = @SchedulerCrawlStage, 
    Crawled = @Crawled, 
    Scheduled = @Scheduled, 
    EndTime = @EndTime,
    InternalAvgTimeToFirstByte = @InternalAvgTimeToFirstByte,
    ExternalAvgTimeToFirstByte = @ExternalAvgTimeToFirstByte,
    InternalCrawled = @InternalCrawled,
    ExternalCrawled = @ExternalCrawled,
    InternalScheduled = @InternalScheduled,
    ExternalScheduled = @ExternalScheduled
WHERE Id = @Id";
    }
}
