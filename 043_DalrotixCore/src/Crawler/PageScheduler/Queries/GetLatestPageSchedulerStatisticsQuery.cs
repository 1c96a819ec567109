/*
 * Fetches the newest PageSchedulerStatistics row by highest Id as a summary, or null if the table
 * has none.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Crawler.PageScheduler.Queries;

public sealed class GetLatestPageSchedulerStatisticsQuery : IDapperQuery<PageScheduleStatisticsSummary?>
{
    public string QueryName => "GetLatestPageSchedulerStatisticsQuery";

    public PageScheduleStatisticsSummary? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The nullable cast makes FirstOrDefault give null, not a default value, when no row is
        // returned.
        return connection.Query<PageScheduleStatisticsSummary>("SELECT * FROM PageSchedulerStatistics ORDER BY Id DESC LIMIT 1", transaction: transaction)
            .Select(s => (PageScheduleStatisticsSummary?)s)
            .FirstOrDefault();
    }
}
