using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Single report request. Every property is nullable or a reference, so an unset one is either
/// omitted or sent as null depending on the serializer options. PageToken takes the NextPageToken
/// from a previous Report to continue paging. ViewId, Metrics and Dimensions choose what is
/// queried; the filter lists, segments and pivots narrow or reshape the rows; string fields such as
/// SamplingLevel and Operator__ are passed through unchecked.
/// </summary>
public sealed class ReportRequest
{
    /// <summary>
    /// Gets or Sets CohortGroup
    /// </summary>
    [JsonPropertyName("cohortGroup")]
    public CohortGroup CohortGroup { get; set; }

    /// <summary>
    /// Gets or Sets DateRanges
    /// </summary>
    [JsonPropertyName("dateRanges")]
    public IList<DateRange> DateRanges { get; set; }

    /// <summary>
    /// Gets or Sets DimensionFilterClauses
    /// </summary>
    [JsonPropertyName("dimensionFilterClauses")]
    public IList<DimensionFilterClause> DimensionFilterClauses { get; set; }

    /// <summary>
    /// Gets or Sets Dimensions
    /// </summary>
    [JsonPropertyName("dimensions")]
    public IList<Dimension> Dimensions { get; set; }

    /// <summary>
    /// Gets or Sets FiltersExpression
    /// </summary>
    [JsonPropertyName("filtersExpression")]
    public string FiltersExpression { get; set; }

    /// <summary>
    /// Gets or Sets HideTotals
    /// </summary>
    [JsonPropertyName("hideTotals")]
    public bool? HideTotals { get; set; }

    /// <summary>
    /// Gets or Sets HideValueRanges
    /// </summary>
    [JsonPropertyName("hideValueRanges")]
    public bool? HideValueRanges { get; set; }

    /// <summary>
    /// Gets or Sets IncludeEmptyRows
    /// </summary>
    [JsonPropertyName("includeEmptyRows")]
    public bool? IncludeEmptyRows { get; set; }

    /// <summary>
    /// Gets or Sets MetricFilterClauses
    /// </summary>
    [JsonPropertyName("metricFilterClauses")]
    public IList<MetricFilterClause> MetricFilterClauses { get; set; }

    /// <summary>
    /// Gets or Sets Metrics
    /// </summary>
    [JsonPropertyName("metrics")]
    public IList<Metric> Metrics { get; set; }

    /// <summary>
    /// Gets or Sets OrderBys
    /// </summary>
    [JsonPropertyName("orderBys")]
    public IList<OrderBy> OrderBys { get; set; }

    /// <summary>
    /// Gets or Sets PageSize
    /// </summary>
    [JsonPropertyName("pageSize")]
    public int? PageSize { get; set; }

    /// <summary>
    /// Gets or Sets PageToken
    /// </summary>
    [JsonPropertyName("pageToken")]
    public string PageToken { get; set; }

    /// <summary>
    /// Gets or Sets Pivots
    /// </summary>
    [JsonPropertyName("pivots")]
    public IList<Pivot> Pivots { get; set; }

    /// <summary>
    /// Gets or Sets SamplingLevel
    /// </summary>
    [JsonPropertyName("samplingLevel")]
    public string SamplingLevel { get; set; }

    /// <summary>
    /// Gets or Sets Segments
    /// </summary>
    [JsonPropertyName("segments")]
    public IList<Segment> Segments { get; set; }

    /// <summary>
    /// Gets or Sets ViewId
    /// </summary>
    [JsonPropertyName("viewId")]
    public string ViewId { get; set; }
}
