using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// One pivot column: parallel lists of dimension names and values, plus the metric header entry
/// this column belongs to.
/// </summary>
public sealed class PivotHeaderEntry
{
    /// <summary>
    /// Gets or Sets DimensionNames
    /// </summary>
    [JsonPropertyName("dimensionNames")]
    public IList<string> DimensionNames { get; set; }

    /// <summary>
    /// Gets or Sets DimensionValues
    /// </summary>
    [JsonPropertyName("dimensionValues")]
    public IList<string> DimensionValues { get; set; }

    /// <summary>
    /// Gets or Sets Metric
    /// </summary>
    [JsonPropertyName("metric")]
    public MetricHeaderEntry Metric { get; set; }
}
