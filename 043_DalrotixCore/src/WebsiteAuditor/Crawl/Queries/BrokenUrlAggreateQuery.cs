/*
 * Counts crawled URLs by their URL source for one URL scope, optionally narrowed to a template and
 * a segment, and shapes the counts as chart data. The abstract base builds and runs the SQL with
 * Dapper and turns the grouped rows into a ChartCategorySeriesData. The three subclasses only
 * choose the scope and forward Execute to the base. BrokenUrlAggreateQueryResult receives each
 * returned row.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Core.Reports.Display;
using Dalrotix.Core.Uris;
using Dalrotix.Common.Extensions;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries
{
    /// <summary>
    /// A template number or segment id of 0 means that filter is not applied; the one-argument
    /// constructor leaves both at 0.
    /// </summary>
    public abstract class BrokenUrlAggreateQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
    {
        private readonly ReportUrlScope _reportUrlScope;
        private readonly int _templateNumber;
        private readonly int _segmentId;

        protected BrokenUrlAggreateQuery(ReportUrlScope reportUrlScope, int templateNumber, int segmentId)
            : this(reportUrlScope)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        protected BrokenUrlAggreateQuery(ReportUrlScope reportUrlScope)
        {
            _reportUrlScope = reportUrlScope;
        }

        /// <summary>
        /// Builds the SQL by appending clauses: a UrlType condition chosen by scope, the crawl
        /// status filter, the optional template and segment filters, and a GROUP BY on UrlSource.
        /// When no rows match, it returns a new ChartCategorySeriesData without the Data,
        /// Categories and Series assignments made below.
        /// </summary>
        public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = @"SELECT UrlSource as Source, COUNT(0) as Count
                        FROM UrlResource WHERE";

            if (_reportUrlScope == ReportUrlScope.External)
            {
                sql += " UrlType IN (2,1)";
            }
            else if (_reportUrlScope == ReportUrlScope.Internal)
            {
                sql += " UrlType = 0";
            }
            else if (_reportUrlScope == ReportUrlScope.Resource)
            {
                sql += " UrlType IN (3,4)";
            }

            // Only crawled URLs
            sql += " AND CrawlStatus IN (3,4,5,6)";

            if (_templateNumber != 0)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            // The segment pattern wraps the id in commas so it matches only a whole
            // comma-delimited entry. For id 7 the pattern is %,7,%, which does not match ,17,.
            var segmentId = string.Empty;
            if (_segmentId != 0)
            {
                segmentId = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            sql += " GROUP BY UrlSource";

            var results = connection.Query<BrokenUrlAggreateQueryResult>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentId }, transaction).AsList();

            var chartCategorySeriesData = new ChartCategorySeriesData();

            if (results.Count == 0)
            {
                return chartCategorySeriesData;
            }

            var data = new Dictionary<string, NameValueIntItem>(StringComparer.Ordinal);

            foreach (var result in results)
            {
                // The source's enum name is split at camel-case boundaries to form the display
                // label, which also keys the dictionary.
                var name = result.Source.ToString().SplitCamelCase();

                data.Add(name, new NameValueIntItem
                {
                    Name = name,
                    Value = result.Count
                });
            }

            // Rows are ordered by label with ordinal comparison, and Categories and the series
            // values are built from that same order, so the i-th category lines up with the i-th
            // value.
            var orderedData = data.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => r.Value).ToList();

            chartCategorySeriesData.Data = new List<NameValueIntItem>(orderedData);

            var categories = new List<string>(orderedData.Count);
            var categoryData = new List<int>(orderedData.Count);

            foreach (var item in orderedData)
            {
                categories.Add(item.Name);
                categoryData.Add(item.Value);
            }

            chartCategorySeriesData.Categories = categories;

            var chartSeries = new ChartSeries();
            // The chart carries a single series holding the count for each source.
            chartSeries.Name = "URL Source";
            chartSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(categoryData);

            chartCategorySeriesData.Series = new List<ChartSeries>();
            chartCategorySeriesData.Series.Add(chartSeries);

            return chartCategorySeriesData;
        }
    }

    public class BrokenInternalUrlAggreateQuery : BrokenUrlAggreateQuery
    {
        public BrokenInternalUrlAggreateQuery(int templateNumber, int segmentId) 
            : base(ReportUrlScope.Internal, templateNumber, segmentId)
        {
        }

        public BrokenInternalUrlAggreateQuery() 
            : base(ReportUrlScope.Internal)
        {
        }

        /// <summary>
        /// Hides the base Execute with new and only forwards to it, so calling through either the
        /// base or this type runs the same query.
        /// </summary>
        public new ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    public class BrokenExternalUrlAggreateQuery : BrokenUrlAggreateQuery
    {
        public BrokenExternalUrlAggreateQuery(int templateNumber, int segmentId) 
            : base(ReportUrlScope.External, templateNumber, segmentId)
        {
        }

        public BrokenExternalUrlAggreateQuery() 
            : base(ReportUrlScope.External)
        {
        }

        /// <inheritdoc />
        public new ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    public class BrokenResourceUrlAggreateQuery : BrokenUrlAggreateQuery
    {
        public BrokenResourceUrlAggreateQuery(int templateNumber, int segmentId) 
        : base(ReportUrlScope.Resource, templateNumber, segmentId)
        {
        }

        public BrokenResourceUrlAggreateQuery() 
        : base(ReportUrlScope.Resource)
        {
        }

        /// <inheritdoc />
        public new ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    /// <summary>
    /// Dapper maps each row's Source and Count columns, named by the aliases in the SQL, onto these
    /// properties.
    /// </summary>
    public class BrokenUrlAggreateQueryResult
    {
        public UriSource Source { get; set; }

        public int Count { get; set; }
    }
}
