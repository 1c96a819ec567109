/*
 * Sums and averages all PageSchedulerStatistics rows into one summary, read with Dapper in the
 * caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Crawler.PageScheduler.Queries;

public sealed class GetPageScheduleStatisticsSummaryQuery : IDapperQuery<PageScheduleStatisticsSummary>
{
    public string QueryName => "AuditPageScheduleStatistics";

    /// <summary>
    /// With no rows the aggregates are NULL, so each is coalesced to 0; the average is rounded to a
    /// whole number, e.g. 2.4 becomes 2.
    /// </summary>
    private static readonly string Sql =
        /*lang=sql*/
        """
           SELECT
               coalesce(SUM(Scheduled), 0) AS TotalScheduled,
               coalesce(SUM(Crawled), 0) AS TotalCrawled,
               coalesce(ROUND(AVG(UrlsPerSecond), 0), 0) AS AvgUrlsPerSecond
           FROM PageSchedulerStatistics
        """;
    
    public PageScheduleStatisticsSummary Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.QueryFirstOrDefault<PageScheduleStatisticsSummary>(Sql, transaction: transaction);
    }
}
