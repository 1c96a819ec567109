/*
 * Totals Search Console clicks and averages click-through rate for each rounded ranking position
 * below 10, optionally narrowed to one template number and one segment. The filters are set at
 * construction. Execute appends their conditions, runs the SQL through Dapper on the caller's
 * connection and transaction, and returns one ClicksByPosition per rounded position.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries;

public class ClicksByPositionQuery : ISavedDatabaseQuery<List<ClicksByPositionQuery.ClicksByPosition>>
{
	private readonly int _templateNumber;
	private readonly int _segmentId;

	/// <summary>
	/// Passing zero for either argument turns that filter off.
	/// </summary>
	public ClicksByPositionQuery(int templateNumber, int segmentId)
	{
		_templateNumber = templateNumber;
		_segmentId = segmentId;
	}

	/// <summary>
	/// Leaves both fields at zero, so all positions below 10 are grouped with no template or
	/// segment filter.
	/// </summary>
	public ClicksByPositionQuery()
	{
	}

	public List<ClicksByPosition> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// A position of 9.4 joins group 9, while 9.6 passes the < 10 test but rounds to 10, so a
		// group 10 can appear. Ctr is the group mean times 100 at two decimals: a mean of 0.12345
		// gives 12.35.
		var sql = @"SELECT ROUND(gsc.Position,0) as Position, SUM(gsc.Clicks) as Clicks, ROUND(AVG(gsc.Ctr)*100, 2) as Ctr
                                 FROM GoogleSearchConsoleData gsc LEFT JOIN UrlResource u ON gsc.UrlHash = u.UrlHash
                                 WHERE gsc.Position < 10 ";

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

		sql += " GROUP BY ROUND(gsc.Position,0) ORDER BY gsc.Position";

		return connection.Query<ClicksByPosition>(sql, new
		{
			TemplateNumber = _templateNumber,
			SegmentId = @segmentId
		}, transaction).AsList();
	}

	public class ClicksByPosition
	{
		public int Position { get; set; }
		public int Clicks { get; set; }
		public decimal Ctr { get; set; }
	}
}
