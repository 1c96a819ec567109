/*
 * Counts successfully crawled URLs by content type for a chosen set of URL types and shapes the
 * counts into chart data. Each of the four subclasses passes its own UrlType set, with optional
 * template and segment filters, to the abstract base. The base Execute groups the matching
 * UrlResource rows by ContentType and converts each numeric type to its split camel-case enum
 * name. It sorts the entries by that name and fills Data, Categories and a single "Content Type"
 * series, whose values line up index for index with Categories.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.Reports.Display;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

public class FetchAllContentTypeAggregateQuery : FetchContentTypeAggregateQuery
{
    public FetchAllContentTypeAggregateQuery()
        : base(UrlType.Internal, UrlType.External, UrlType.ExternalAmp, UrlType.ExternalHreflang, UrlType.ExternalResource, UrlType.InternalResource)
    {
    }

    public FetchAllContentTypeAggregateQuery(int templateNumber, int segmentId)
        : base(templateNumber, segmentId, UrlType.Internal, UrlType.External, UrlType.ExternalAmp, UrlType.ExternalHreflang, UrlType.ExternalResource, UrlType.InternalResource)
    {
    }

    public new ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

public class FetchExternalContentTypeAggregateQuery : FetchContentTypeAggregateQuery
{
    public FetchExternalContentTypeAggregateQuery()
        : base(UrlType.External)
    {
    }

    public FetchExternalContentTypeAggregateQuery(int templateNumber, int segmentId)
        : base(templateNumber, segmentId, UrlType.External)
    {
    }

    public new ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

public class FetchInternalContentTypeAggregateQuery : FetchContentTypeAggregateQuery
{
    /// <summary>
    /// The internal set includes ExternalAmp and ExternalHreflang alongside Internal, so those URL
    /// types count as internal here.
    /// </summary>
    public FetchInternalContentTypeAggregateQuery()
        : base(UrlType.Internal, UrlType.ExternalAmp, UrlType.ExternalHreflang)
    {
    }

    public FetchInternalContentTypeAggregateQuery(int templateNumber, int segmentId)
        : base(templateNumber, segmentId, UrlType.Internal, UrlType.ExternalAmp, UrlType.ExternalHreflang)
    {
    }

    public new ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

public class FetchResourceContentTypeAggregateQuery : FetchContentTypeAggregateQuery
{
    public FetchResourceContentTypeAggregateQuery()
        : base(UrlType.InternalResource, UrlType.ExternalResource)
    {
    }

    public FetchResourceContentTypeAggregateQuery(int templateNumber, int segmentId)
        : base(templateNumber, segmentId, UrlType.InternalResource, UrlType.ExternalResource)
    {
    }

    public new ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return base.Execute(connection, transaction);
    }
}

public abstract class FetchContentTypeAggregateQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
{
    private readonly UrlType[] _urlTypes;
    private readonly int _templateNumber;
    private readonly int _segmentId;

    /// <summary>
    /// Chains to the URL-type constructor first, then stores the template and segment filters.
    /// </summary>
    protected FetchContentTypeAggregateQuery(int templateNumber, int segmentId, params UrlType[] urlTypes)
        : this(urlTypes)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    protected FetchContentTypeAggregateQuery(params UrlType[] urlTypes)
    {
        _urlTypes = urlTypes;
    }

    public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Converted to ints so that Dapper can expand the list into the IN @UrlTypes clause, one
        // parameter per element.
        var urlTypes = _urlTypes
            .Select(u => (int)u)
            .ToList();
        // Only rows with CrawlStatus.Success are counted.
        var sql = "SELECT ContentType as Name, COUNT(0) as Value FROM UrlResource WHERE UrlType IN @UrlTypes AND CrawlStatus = @CrawlStatus ";

        // A template number of 0 means no template filter.
        if (_templateNumber != default)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        var find = string.Empty;
        if (_segmentId != default)
        {
            // Same comma-wrapped pattern as a whole-entry match, e.g. segment 7 gives %,7,%.
            find = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += " GROUP BY ContentType";

        var items = connection.Query<NameIntValueIntItem>(sql, new { UrlTypes = urlTypes, CrawlStatus = CrawlStatus.Success, TemplateNumber = _templateNumber, SegmentId = find }, transaction).AsList();

        var results = new ChartCategorySeriesData();
        // With no rows, the object is returned as constructed; this method does not set its Data,
        // Categories or Series.
        if (items.Count == 0)
        {
            return results;
        }

        // Convert to better model
        var dict = new Dictionary<string, NameValueIntItem>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // The grouped Name column is the numeric content type, cast to the enum and turned
            // into a display name that serves as both the key and the item name.
            var key = ((ContentType)item.Name).ToString().SplitCamelCase();
            dict.Add(key, new NameValueIntItem { Name = key, Value = item.Value });
        }

        // Order
        var results2 = dict.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => r.Value).ToList();
        results.Data = new List<NameValueIntItem>(results2);

        // Organise into chart series data
        var categories = new List<string>(results2.Count);
        var values = new List<int>(results2.Count);
        // Building both lists in one pass keeps categories[i] and values[i] describing the same
        // content type.
        foreach (var item in results2)
        {
            categories.Add(item.Name);
            values.Add(item.Value);
        }

        results.Categories = categories;

        var series = new ChartSeries();
        series.Name = "Content Type";
        // The series values come from the same ordered list as Categories, so each bar matches its
        // label.
        series.Data = ChartSeries.CreateChartyAxisSeriesDataList(values);

        results.Series = new List<ChartSeries>();
        results.Series.Add(series);

        return results;
    }
}
