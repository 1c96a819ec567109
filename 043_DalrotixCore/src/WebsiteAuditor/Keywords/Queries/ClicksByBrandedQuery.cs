/*
 * Sums Search Console clicks per distinct Branded value, optionally narrowed to one template
 * number and one segment. The filters are fixed at construction. Execute builds the SQL from them,
 * runs it through Dapper on the caller's connection and transaction, and maps each grouped row to
 * DeviceData.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries;

public class ClicksByBrandedQuery : ISavedDatabaseQuery<List<ClicksByBrandedQuery.DeviceData>>
{
	private readonly int _templateNumber;
	private readonly int _segmentId;

	/// <summary>
	/// Passing zero for either argument turns that filter off.
	/// </summary>
	public ClicksByBrandedQuery(int templateNumber, int segmentId)
	{
		_templateNumber = templateNumber;
		_segmentId = segmentId;
	}

	/// <summary>
	/// Leaves both fields at zero, so no template or segment filter is applied.
	/// </summary>
	public ClicksByBrandedQuery()
	{
	}

	public List<DeviceData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// The u.Keywords test drops gsc rows with no matching UrlResource, because a NULL Keywords
		// fails > 0. Only rows with positive clicks are summed.
		var sql = @"SELECT gsc.Branded, SUM(gsc.Clicks) as Clicks
                                 FROM GoogleSearchConsoleData gsc LEFT JOIN UrlResource u ON gsc.UrlHash = u.UrlHash
                                 WHERE u.Keywords > 0 AND gsc.Clicks > 0";

		if (_templateNumber != 0)
		{
			sql += " AND TemplateNumber = @TemplateNumber ";
		}

		var segmentId = string.Empty;
		if (_segmentId != 0)
		{
			// Segment 7 becomes %,7,%. That matches a Segments value containing ,7, but not one
			// holding only 17 or 70.
			segmentId = $"%,{_segmentId},%";
			sql += " AND Segments LIKE @SegmentId ";
		}

		sql += " GROUP BY gsc.Branded";

		// Both parameters are always passed, but the SQL uses only those whose condition was
		// appended.
		return connection.Query<DeviceData>(sql, new
		{
			TemplateNumber = _templateNumber,
			SegmentId = @segmentId
		}, transaction).AsList();
	}

	public class DeviceData
	{
		public bool Branded { get; set; }
		public int Clicks { get; set; }
	}
}
