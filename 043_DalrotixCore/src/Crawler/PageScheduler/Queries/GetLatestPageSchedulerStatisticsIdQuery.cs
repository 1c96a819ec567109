/*
 * Returns the highest PageSchedulerStatistics Id, read with Dapper in the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Crawler.PageScheduler.Queries;

public sealed class GetLatestPageSchedulerStatisticsIdQuery : IDapperQuery<int>
{
    public string QueryName => "GetLatestPageSchedulerStatisticsId";

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // An empty table gives MAX of NULL, which IFNULL maps to 0.
        return connection.QueryFirst<int>("SELECT IFNULL(MAX(Id), 0) FROM PageSchedulerStatistics", transaction: transaction);
    }
}
