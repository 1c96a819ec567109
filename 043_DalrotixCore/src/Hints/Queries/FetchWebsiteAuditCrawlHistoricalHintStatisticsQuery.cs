using System.Collections.Generic;
using System.Data;

using Dapper;

using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

/// <summary>
/// Query to fetch all historical hint statistics data for a website audit crawl.
/// </summary>
public sealed class FetchWebsiteAuditCrawlHistoricalHintStatisticsQuery : IDatabaseQuery<List<HintStatisticsData>>
{
	/// <summary>
	/// Executes the query against the provided database connection and transaction.
	/// </summary>
	/// <param name="connection">Database connection</param>
	/// <param name="transaction">Active database transaction</param>
	/// <returns>List of historical hint statistics data entries</returns>
	public List<HintStatisticsData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Rows come back oldest first by CreatedDate, so callers can treat the last entry as the
		// most recent. An empty table gives an empty list.
		return connection.Query<HintStatisticsData>(
			sql: "SELECT * FROM HintStatisticsData ORDER BY CreatedDate",
			transaction: transaction
		).AsList();
	}
}
