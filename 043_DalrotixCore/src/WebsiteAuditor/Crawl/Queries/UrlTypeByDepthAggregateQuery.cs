/*
 * Builds three chart series of URL counts by crawl depth from UrlResource, with optional template
 * and segment filters like the URL type counts. The SQL caps depth at 10 and maps a null depth to
 * 5000000. The code then gives depths 0–9 their own slots, puts 10 and above in slot 10 and null
 * depth in slot 11. Rows go to HTML URLs, External Links or Resources by UrlType.
 */
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

public class UrlTypeByDepthAggregateQuery : ISavedDatabaseQuery<List<ChartSeries>>
{
	private readonly int _templateNumber = 0;
	private readonly int _segmentId = 0;

	public UrlTypeByDepthAggregateQuery(int templateNumber, int segmentId)
	{
		_templateNumber = templateNumber;
		_segmentId = segmentId;
	}

	public UrlTypeByDepthAggregateQuery()
	{
	}

	public List<ChartSeries> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var sql = "SELECT UrlType, CASE"
		          + $" WHEN {nameof(UrlResource.Depth)} IS NULL THEN 5000000"
		          + $" WHEN {nameof(UrlResource.Depth)} >= 10 THEN 10"
		          + $" ELSE {nameof(UrlResource.Depth)} END as Depth,"
		          + $" COUNT(0) as Urls"
		          + $" FROM {nameof(UrlResource)} ";

		if (_templateNumber != 0)
		{
			sql += $" WHERE {nameof(UrlResource.TemplateNumber)} = @{nameof(UrlResource.TemplateNumber)}";
		}

		var segmentsId = string.Empty;
		if (_segmentId != 0)
		{
			segmentsId = $"%,{_segmentId},%";
			// The segment filter joins with AND when a template filter already added WHERE.
			sql += $"{(_templateNumber != 0 ? " AND" : " WHERE")} {nameof(UrlResource.Segments)} LIKE @SegmentId ";
		}

		sql += $" GROUP BY {nameof(UrlResource.UrlType)}, {nameof(UrlResource.Depth)} ORDER BY {nameof(UrlResource.Depth)}";

		var data = connection
			.Query<UrlTypeByDepth>(
				sql,
				new { TemplateNumber = _templateNumber, SegmentId = segmentsId },
				transaction,
				true)
			.AsList();

		var chart = new List<ChartSeries>();

		if (data.Count == 0)
		{
			return chart;
		}

		var maxDepth = 0;
		foreach (var row in data)
		{
			if (row.Depth > maxDepth)
			{
				maxDepth = row.Depth;
			}
		}

		// Each series needs maxDepth + 1 slots. A null-depth row forces 12 slots so index 11
		// exists. A deepest depth of 4 gives 5 slots, 0 to 4.
		if (maxDepth >= 5000000)
		{
			maxDepth = 11;
		}
		else if (maxDepth >= 10)
		{
			maxDepth = 10;
		}

		var bots = new Dictionary<string, List<int>>(StringComparer.Ordinal)
		{
			{ "HTML URLs", CreateList(maxDepth + 1) },
			{ "External Links", CreateList(maxDepth + 1) },
			{ "Resources", CreateList(maxDepth + 1) }
		};

		foreach (var row in data)
		{
			// ExternalResource counts as a resource. Internal, ExternalAmp and any other type fall
			// to HTML URLs.
			List<int> seriesData = row.UrlType switch
			{
				UrlType.External or UrlType.ExternalHreflang => bots["External Links"],
				UrlType.InternalResource or UrlType.ExternalResource => bots["Resources"],
				_ => bots["HTML URLs"]
			};

			switch (row.Depth)
			{
				case >= 5000000:
					seriesData[11] += row.Urls;
					break;

				case >= 10:
					seriesData[10] += row.Urls;
					break;

				default:
					seriesData[row.Depth] += row.Urls;
					break;
			}
		}

		foreach (var key in bots.Keys)
		{
			var series = new ChartSeries { Name = key, Data = ChartSeries.CreateChartyAxisSeriesDataList(bots[key]) };
			chart.Add(series);
		}

		return chart;
	}

	/// <summary>
	/// Returns a list of depth zeros, one per slot.
	/// </summary>
	private static List<int> CreateList(int depth)
	{
		var list = new List<int>();
		for (int i = 0; i < depth; i++)
		{
			list.Add(0);
		}

		return list;
	}

	/// <summary>
	/// Dapper fills these from the UrlType, Depth and Urls columns by name.
	/// </summary>
	private class UrlTypeByDepth
	{
		public UrlType UrlType { get; set; }
		public int Depth { get; set; }
		public int Urls { get; set; }
	}
}
