/*
 * Builds the duplicate-content-by-depth chart. One SQL pass over filtered UrlResource rows counts,
 * for each depth, how many pages have each kind of duplicate, and the C# side spreads those rows
 * into seven fixed-name series of per-depth counts, each with a set colour. Depth is bucketed so
 * that 10 and deeper share slot 10 and an unknown depth gets slot 11. The SQL sentinel 5000000,
 * the max calculation in Execute and AddCount must all keep to that same layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public class FetchDuplicateContentAggregateCountByDepthQuery(int templateNumber, int segmentId)
    : ISavedDatabaseQuery<List<ChartSeries>>
{
    private readonly int _templateNumber = templateNumber;
    private readonly int _segmentId = segmentId;

    /// <summary>
    /// Zero for both means no template and no segment filter, because Execute only adds those
    /// clauses for non-default values.
    /// </summary>
    public FetchDuplicateContentAggregateCountByDepthQuery() 
        : this(0, 0)
    {
    }
	
	public List<ChartSeries> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		try
		{
			// Each SUM counts pages, not duplicates: a row adds 1 when its count is above zero,
			// however large that count is. A NULL depth becomes 5000000 so it stays apart from
			// real depths.
			var qry = @"SELECT
                                    CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth,
                                    SUM(CASE WHEN DuplicateContentCount > 0 THEN 1 ELSE 0 END) as DuplicateContent,
                                    SUM(CASE WHEN DuplicateTitleCount > 0 THEN 1 ELSE 0 END) as DuplicateTitles,
                                    SUM(CASE WHEN DuplicateTitleAndMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateTitlesAndMetaDescriptions,
                                    SUM(CASE WHEN DuplicateMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateMetaDescriptions,
                                    SUM(CASE WHEN DuplicateH1Count > 0 THEN 1 ELSE 0 END) as DuplicateH1s,
                                    SUM(CASE WHEN DuplicateUrlCount > 0 THEN 1 ELSE 0 END) as DuplicateUrls,
                                    SUM(CASE WHEN NearDuplicateCount > 0 THEN 1 ELSE 0 END) as NearDuplicates
                                    FROM UrlResource
                                    WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0 AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0)
                                    ";

			if (_templateNumber != default)
			{
				qry += " AND TemplateNumber = @TemplateNumber ";
			}

			var segmentIdSearch = string.Empty;
			if (_segmentId != default)
			{
				// The commas around the id make LIKE match it only as a whole item in a
				// comma-separated Segments string, so segment 7 matches ',3,7,' but not ',17,'.
				segmentIdSearch = "%," + _segmentId + ",%";

				qry += " AND Segments LIKE @SegmentId ";
			}

			qry += " GROUP BY Depth ORDER BY Depth";

			var parameters = new
			{
				TemplateNumber = _templateNumber,
				SegmentId = segmentIdSearch,
			};

			var stats = connection.Query<DuplicateStatistics>(qry, parameters, transaction).AsList();

			var results = new List<ChartSeries>();

			// No rows gives an empty list, not null; null comes only from the catch below.
			if (stats.Count == default)
			{
				return results;
			}

			var max = default(int);
			foreach (var stat in stats)
			{
				if (stat.Depth > max)
				{
					max = stat.Depth;
				}
			}

			// Turns the largest depth into the last index the lists need. Example: depths 0 to 3
			// give max 3 and lists of 4 slots; any NULL depth gives max 11 and 12 slots, so index
			// 11 exists for AddCount.
			if (max >= 5000000) {
				max = 11;
			} else if (max >= 10)
			{
				max = 10;
			}
			
			// Every series gets the same length, max + 1, so their points line up by depth across
			// series.
			var dic = new Dictionary<string, List<int>>(StringComparer.Ordinal)
			          {
				          { "Content", CreateList(max + 1) },
				          { "Header 1s", CreateList(max + 1) },
				          { "Titles", CreateList(max + 1) },
				          { "Meta Descriptions", CreateList(max + 1) },
				          { "Titles & Meta Descriptions", CreateList(max + 1) },
				          { "URLs", CreateList(max + 1) },
				          { "Similar", CreateList(max + 1) },
			          };

			foreach (var stat in stats)
			{
				AddCount(dic["Content"], stat, stat.DuplicateContent);
				AddCount(dic["Header 1s"], stat, stat.DuplicateH1s);
				AddCount(dic["Titles"], stat, stat.DuplicateTitles);
				AddCount(dic["Meta Descriptions"], stat, stat.DuplicateMetaDescriptions);
				AddCount(dic["Titles & Meta Descriptions"], stat, stat.DuplicateTitlesAndMetaDescriptions);
				AddCount(dic["URLs"], stat, stat.DuplicateUrls);
				AddCount(dic["Similar"], stat, stat.NearDuplicates);
			}

			foreach (var list in dic.Keys)
			{
				var series = new ChartSeries
				             {
					             Name = list,
					             Data = ChartSeries.CreateChartyAxisSeriesDataList(dic[list]),
				             };

				// A name not listed here keeps the series' default Color.
				switch (list)
				{
					case "Content":
						series.Color = "#8bc34a";
						break;
					case "Header 1s":
						series.Color = "#cddc39";
						break;
					case "Titles":
						series.Color = "#ffeb3b";
						break;
					case "Meta Descriptions":
						series.Color = "#ffc107";
						break;
					case "Titles & Meta Descriptions":
						series.Color = "#ff9800";
						break;
					case "URLs":
						series.Color = "#ff5722";
						break;
					case "Similar":
						series.Color = "#f44034";
						break;
					default:
						break;
				}

				results.Add(series);
			}

			return results;
		}
		catch
		{
			// Any exception, whether from the query, the mapping or the list indexing, yields
			// null, so callers must handle both null and an empty list.
			return null;
		}
	}

	/// <summary>
	/// Adds one row's count to its depth slot with +=, so query rows that fall into the same bucket
	/// add up rather than overwrite. The thresholds repeat those in Execute; the list must already
	/// be long enough for the slot chosen.
	/// </summary>
	private static void AddCount(List<int> statusItem, DuplicateStatistics item, int count)
	{
		var depth = item.Depth;

		// if depth is unknown, add to index 11
		if (depth >= 5000000) {
			statusItem[11] += count;
		}
		// if depth is 10+, add to index 10
		else if (depth >= 10)
		{
			statusItem[10] += count;
		}
		else
		{
			statusItem[item.Depth] += count;
		}
	}

	/// <summary>
	/// Returns a list of zeros; the argument is a length, not a depth index.
	/// </summary>
	private static List<int> CreateList(int depth)
	{
		var list = new List<int>();

		for (var i = 0; i < depth; i++)
		{
			list.Add(0);
		}

		return list;
	}
}
