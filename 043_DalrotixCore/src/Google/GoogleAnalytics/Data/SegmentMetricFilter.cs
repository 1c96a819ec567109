using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Metric condition inside a segment. Scope sets the level the metric is read at, and
/// MaxComparisonValue holds the upper end for range comparisons.
/// </summary>
public sealed class SegmentMetricFilter
{
    /// <summary>
    /// Gets or Sets ComparisonValue
    /// </summary>
    [JsonPropertyName("comparisonValue")]
    public string ComparisonValue { get; set; }

    /// <summary>
    /// Gets or Sets MaxComparisonValue
    /// </summary>
    [JsonPropertyName("maxComparisonValue")]
    public string MaxComparisonValue { get; set; }

    /// <summary>
    /// Gets or Sets MetricName
    /// </summary>
    [JsonPropertyName("metricName")]
    public string MetricName { get; set; }

    /// <summary>
    /// Gets or Sets Operator__
    /// </summary>
    [JsonPropertyName("operator")]
    public string Operator__ { get; set; }

    /// <summary>
    /// Gets or Sets Scope
    /// </summary>
    [JsonPropertyName("scope")]
    public string Scope { get; set; }
}
