/*
 * Top-level request body that wraps a list of report requests under the "reportRequests" key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

public sealed class ReportsRequest
{
    /// <summary>
    /// Gets or Sets ReportRequests
    /// </summary>
    [JsonPropertyName("reportRequests")]
    public IList<ReportRequest> ReportRequests { get; set; }
}
