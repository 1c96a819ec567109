using System;
using System.Data;
using System.Linq;

using Dapper;

using Dalrotix.Common.Extensions;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

/// <summary>
/// Query to fetch the hint statistics for the website audit crawl.
/// </summary>
public sealed class GetHintStatisticsQuery : IDatabaseQuery<HintStatistics>
{
	/// <summary>
	/// Executes the query against the provided database connection and transaction.
	/// </summary>
	/// <param name="connection">Database connection</param>
	/// <param name="transaction">Active database transaction</param>
	public HintStatistics Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Only the row with Id 1 is read, as the single statistics row for this crawl.
		var data = connection.Query<HintStatisticsData>(
			"SELECT * FROM HintStatisticsData WHERE Id = 1 LIMIT 1",
			transaction: transaction
		).FirstOrDefault();

		// A missing row or empty JSON yields an empty HintStatistics instead of null, so callers
		// never need a null check.
		if (data == null || data.SerializedHintStatistics.IsNullOrEmpty())
		{
			return new HintStatistics();
		}

		return JsonHelper.Deserialize<HintStatistics>(data.SerializedHintStatistics.AsMemory());
	}
}
