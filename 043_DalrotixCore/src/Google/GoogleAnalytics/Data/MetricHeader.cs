using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Describes the metric columns of a report, with plain entries and any pivot headers kept as
/// separate lists.
/// </summary>
public sealed class MetricHeader
{
    /// <summary>
    /// Gets or Sets MetricHeaderEntries
    /// </summary>
    [JsonPropertyName("metricHeaderEntries")]
    public IList<MetricHeaderEntry> MetricHeaderEntries { get; set; }

    /// <summary>
    /// Gets or Sets PivotHeaders
    /// </summary>
    [JsonPropertyName("pivotHeaders")]
    public IList<PivotHeader> PivotHeaders { get; set; }
}
