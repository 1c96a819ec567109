using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Response body, holding the reports in order.
/// </summary>
public sealed class ReportsResponse
{
    /// <summary>
    /// Gets or Sets Reports
    /// </summary>
    [JsonPropertyName("reports")]
    public IList<Report> Reports { get; set; }
}
