/*
 * Reads one aggregate summary over all statistics rows that recorded both crawled and scheduled
 * URLs. It totals counts, internal and external splits and run time, and averages
 * time-to-first-byte and throughput.
 */
using System.Data;
using Dapper;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Crawler.PageScheduler.Queries;

public sealed class AuditPageScheduleStatisticsQuery : IDapperQuery<AuditPageScheduleStatistics?>
{
    public string QueryName => "AuditPageScheduleStatistics";

    /// <summary>
    /// Rows with zero Crawled or Scheduled, such as a freshly opened one, are excluded. An
    /// aggregate without GROUP BY yields one row, coalesce turns the NULLs of an empty set into 0,
    /// and the averages are rounded to whole numbers.
    /// </summary>
    private static readonly string Sql =
        /*lang=sql*/
        """
           SELECT
               coalesce(SUM(Scheduled), 0) AS TotalScheduled,
               coalesce(SUM(Crawled), 0) AS TotalCrawled,
               coalesce(SUM(InternalScheduled), 0) AS TotalInternalScheduled,
               coalesce(SUM(InternalCrawled), 0) AS TotalInternalCrawled,
               coalesce(ROUND(AVG(InternalAvgTimeToFirstByte), 0), 0) AS AvgInternalTimeToFirstByteMs,
               coalesce(SUM(ExternalScheduled), 0) AS TotalExternalScheduled,
               coalesce(SUM(ExternalCrawled), 0) AS TotalExternalCrawled,
               coalesce(ROUND(AVG(ExternalAvgTimeToFirstByte), 0), 0) AS AvgExternalTimeToFirstByteMs,
               coalesce(ROUND(AVG(UrlsPerSecond), 0), 0) AS AvgUrlsPerSecond,
               coalesce(SUM(TotalTime), 0) AS TotalTimeInSeconds
           FROM PageSchedulerStatistics
           WHERE Crawled > 0 AND Scheduled > 0
        """;
    
    public AuditPageScheduleStatistics? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection?.QueryFirstOrDefault<AuditPageScheduleStatistics>(Sql, transaction: transaction);
    }
}
