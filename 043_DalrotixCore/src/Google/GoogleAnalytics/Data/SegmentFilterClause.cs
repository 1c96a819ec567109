using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Segment clause holding a dimension filter or a metric filter, with Not to negate it.
/// </summary>
public sealed class SegmentFilterClause
{
    /// <summary>
    /// Gets or Sets DimensionFilter
    /// </summary>
    [JsonPropertyName("dimensionFilter")]
    public SegmentDimensionFilter DimensionFilter { get; set; }

    /// <summary>
    /// Gets or Sets MetricFilter
    /// </summary>
    [JsonPropertyName("metricFilter")]
    public SegmentMetricFilter MetricFilter { get; set; }

    /// <summary>
    /// Gets or Sets Not
    /// </summary>
    [JsonPropertyName("not")]
    public bool? Not { get; set; }
}
