using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// One data row: dimension values as strings, then metric values grouped per date range.
/// </summary>
public sealed class ReportRow
{
    /// <summary>
    /// Gets or Sets Dimensions
    /// </summary>
    [JsonPropertyName("dimensions")]
    public IList<string> Dimensions { get; set; }

    /// <summary>
    /// Gets or Sets Metrics
    /// </summary>
    [JsonPropertyName("metrics")]
    public IList<DateRangeValues> Metrics { get; set; }
}
