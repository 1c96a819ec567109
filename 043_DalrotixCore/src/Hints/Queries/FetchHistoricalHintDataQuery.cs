using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries;

/// <summary>
/// Query to fetch all historical hint data from the previous crawl.
/// This data is copied from previous crawl during carry-over processing.
/// </summary>
public sealed class FetchHistoricalHintDataQuery : IDatabaseQuery<List<HistoricalHintData>>
{
	/// <summary>
	/// Executes the query against the provided database connection and transaction.
	/// </summary>
	/// <param name="connection">Database connection</param>
	/// <param name="transaction">Active database transaction</param>
	/// <returns>List of historical hint data entries</returns>
	public List<HistoricalHintData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Check if table exists (might not exist if no previous crawl carry-over)
		var tableExists = connection.ExecuteScalar<long>(
			sql: "SELECT COUNT(0) FROM sqlite_master WHERE type = 'table' AND name = 'HistoricalHintData'",
			transaction: transaction
		);

		// A missing table yields zero here, so reading it would otherwise fail with a
		// no-such-table error; an absent table is treated the same as a previous crawl with no
		// hint history.
		if (tableExists == 0)
		{
			// Callers always get a list, never null, so they can iterate without checking.
			return new List<HistoricalHintData>();
		}

		// Every column is selected and Dapper maps columns to properties by name.
		return connection.Query<HistoricalHintData>(
			sql: "SELECT * FROM HistoricalHintData",
			transaction: transaction
		).AsList();
	}
}
