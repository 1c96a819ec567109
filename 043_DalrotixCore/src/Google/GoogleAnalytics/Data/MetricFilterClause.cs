using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Groups metric filters, with Operator__ serialized as "operator" deciding how the filters in
/// Filters combine.
/// </summary>
public sealed class MetricFilterClause
{

    /// <summary>
    /// Gets or Sets Filters
    /// </summary>
    [JsonPropertyName("filters")]
    public IList<MetricFilter> Filters { get; set; }

    /// <summary>
    /// Gets or Sets Operator__
    /// </summary>
    [JsonPropertyName("operator")]
    public string Operator__ { get; set; }
}
