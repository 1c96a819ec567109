/*
 * Builds chart data counting crawled internal URLs that have inlinking URLs, grouped by content
 * type with HTML excluded. Rows come back as integer content type codes. They are turned into
 * readable names through the ContentType enum and SplitCamelCase, sorted by name, and copied into
 * the chart's Data, Categories and a single 'Content Type' series.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Http;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
	public class InternalFollowedLinksByContentTypeAggregateQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
	{
		private readonly int _templateNumber;
		private readonly int _segmentId;

		public InternalFollowedLinksByContentTypeAggregateQuery(int templateNumber, int segmentId)
		{
			_templateNumber = templateNumber;
			_segmentId = segmentId;
		}

		public InternalFollowedLinksByContentTypeAggregateQuery() : this(default(int), default(int))
		{
		}

		public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
		{
			// CrawlStatus = 1 keeps only crawled resources, and the ContentType parameter, bound
			// to ContentType.HTML, removes HTML. The template and segment filters below use the
			// same zero-means-off rule and comma-wrapped segment pattern as the grouped queries.
			var cmd =
				"SELECT ContentType as Name, COUNT(0) as Value\r\n                            FROM UrlResource\r\n                            WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount > 0 AND CrawlStatus = 1 AND ContentType <> @ContentType\r\n                            ";
			if (_templateNumber != 0)
			{
				cmd += " AND TemplateNumber = @TemplateNumber ";
			}
			var segmentWhere = string.Empty;
			if (_segmentId != 0)
			{
				segmentWhere = $"%,{_segmentId},%";
				cmd += " AND Segments LIKE @SegmentId ";
			}
			cmd += " GROUP BY ContentType";
			var query = connection.Query<NameIntValueIntItem>(cmd, new
			{
				ContentType = ContentType.HTML,
				TemplateNumber = _templateNumber,
				SegmentId = segmentWhere
			}, transaction).AsList();
			var chart = new ChartCategorySeriesData();
			// With no rows, the chart is returned as constructed, and this method assigns none of
			// Data, Categories or Series.
			if (query.Count == 0)
			{
				return chart;
			}
			var mapped = new Dictionary<string, NameValueIntItem>();
			foreach (var item in query)
			{
				var itemName = ((ContentType)item.Name).ToString().SplitCamelCase();
				// Dictionary.Add throws if two content type codes produce the same display name.
				mapped.Add(itemName, new NameValueIntItem
				{
					Name = itemName,
					Value = item.Value
				});
			}
			// Sorting by name with an ordinal comparer gives a stable order. Categories and the
			// series values are both projected from this one list, so they stay aligned by index.
			var sorted = mapped.OrderBy(r => r.Key, System.StringComparer.Ordinal).Select(r => r.Value).ToList();
			chart.Data = new List<NameValueIntItem>();
			foreach (var row in sorted)
			{
				chart.Data.Add(row);
			}
			chart.Categories = sorted.Select(r => r.Name).ToList();
			var newData = sorted.Select(r => r.Value).ToList();
			var populationDataSeries = new ChartSeries();
			populationDataSeries.Name = "Content Type";
			populationDataSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(newData);
			chart.Series = new List<ChartSeries>();
			chart.Series.Add(populationDataSeries);
			return chart;
		}
	}
}
