using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// One report in a response. A non-null NextPageToken means more rows remain to be fetched.
/// </summary>
public sealed class Report
{
    /// <summary>
    /// Gets or Sets ColumnHeader
    /// </summary>
    [JsonPropertyName("columnHeader")]
    public ColumnHeader ColumnHeader { get; set; }

    /// <summary>
    /// Gets or Sets Data
    /// </summary>
    [JsonPropertyName("data")]
    public ReportData Data { get; set; }

    /// <summary>
    /// Gets or Sets NextPageToken
    /// </summary>
    [JsonPropertyName("nextPageToken")]
    public string NextPageToken { get; set; }
}
