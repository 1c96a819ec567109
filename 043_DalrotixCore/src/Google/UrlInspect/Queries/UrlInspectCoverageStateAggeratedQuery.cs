/*
 * Counts internal HTML URL resources by their stored coverage state text and turns the counts into
 * chart data, with one category per non-empty state and one series named Coverage. Execute builds
 * the SQL from a fixed filter plus optional template and segment clauses, then runs it through
 * Dapper inside the caller's transaction. It then sorts the rows by name so that categories and
 * series values line up by index.
 */
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Reports.Charts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using Dalrotix.Core.Reports.Display;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public class UrlInspectCoverageStateAggeratedQuery : ISavedDatabaseQuery<ChartCategorySeriesData>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    /// <summary>
    /// With both fields left at zero, the query covers every template and every segment.
    /// </summary>
    public UrlInspectCoverageStateAggeratedQuery() { }

    public UrlInspectCoverageStateAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }
    
    public ChartCategorySeriesData Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string sql = @"SELECT UrlInspectCoverageState as Name,  COUNT(0) as Count
                                 FROM UrlResource
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectCoverageState IS NOT NULL
                                 ";

        if (_templateNumber != 0)
        {
            sql +=@" AND TemplateNumber = @TemplateNumber ";
        }

        string segmentIdString = string.Empty;
        if (_segmentId != 0)
        {
            // The id is wrapped as %,id,% so that LIKE only matches the id between two commas in
            // Segments: for id 5, ',3,5,9,' matches but ',15,' does not.
            segmentIdString = $"%,{_segmentId},%";
            sql += @" AND Segments LIKE @SegmentId ";
        }
        
        sql += @" GROUP BY UrlInspectCoverageState";

        List<PropertyCountItem> countItems = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction).AsList();
        
        ChartCategorySeriesData data = new ChartCategorySeriesData();

        // When there are no rows, the new object is returned without Data, Categories or Series
        // set.
        if (countItems.Count == 0)
        {
            return data;
        }
        
        // The names come from a GROUP BY on the same column, so each key should appear once; Add
        // would throw on a repeat.
        Dictionary<string, NameValueIntItem> dictionary = new(StringComparer.Ordinal);
        foreach (var item in countItems)
        {
            if (!item.Name.IsNullOrEmpty())
            {
                dictionary.Add(item.Name, new NameValueIntItem() {Name = item.Name, Value = item.Count});
            }
        }
        
        // Ordinal order puts uppercase before lowercase, so 'Zeta' sorts before 'alpha'.
        var sortedData = dictionary.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => r.Value).ToList();

        data.Data = new();
        foreach (var item in sortedData)
        {
            data.Data.Add(item);
        }
        
        // Categories and categoryValues both come from the same sorted list, so index i in each
        // refers to the same state.
        data.Categories = sortedData.Select(r => r.Name).ToList();
        var categoryValues = sortedData.Select(r => r.Value).ToList();
        ChartSeries chartSeries = new ChartSeries();
        chartSeries.Name = "Coverage";
        chartSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(categoryValues);
        data.Series = new List<ChartSeries>();
        data.Series.Add(chartSeries);
        
        return data;
    }
}
