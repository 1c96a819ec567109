/*
 * Counts Search Console ranking rows per distinct Branded value across all the data, with no
 * template or segment filter. Dapper maps the result to DeviceData on the caller's connection and
 * transaction.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries;

public class KeywordsByBrandedQuery : ISavedDatabaseQuery<List<KeywordsByBrandedQuery.DeviceData>>
{
	public List<DeviceData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// COUNT(0) counts every row in a group. Only rows with a positive position whose
		// UrlResource has Keywords > 0 are counted, because a missing match leaves Keywords NULL.
		var sql = @"SELECT gsc.Branded, COUNT(0) as Rankings
                                 FROM GoogleSearchConsoleData gsc LEFT JOIN UrlResource u ON gsc.UrlHash = u.UrlHash
                                 WHERE u.Keywords > 0 AND gsc.Position > 0
                                 GROUP BY gsc.Branded";

		return connection.Query<DeviceData>(sql, transaction: transaction).AsList();
	}

	public class DeviceData
	{
		public bool Branded { get; set; }
		public int Rankings { get; set; }
	}
}
