using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// Section that contains links to other reports in the document.
/// </summary>
public sealed record ReportRelatedReports
{
    /// <summary>
    /// Instructions defaults to an empty string rather than null, so "no instructions" arrives as
    /// "" and consumers should test for emptiness, not absence.
    /// </summary>
    public ReportRelatedReports()
    {
        Instructions = string.Empty;
        // Reports starts as an empty list, so a section with no links serialises as an empty array
        // rather than null.
        Reports = [];
    }

    /// <summary>
    /// Optional instructions for handling this report, e.g. for Duplicate Titles tells the consumer to 
    /// 'include corresponding Page Title Tag data in response... data is attached to the "Pages" dataset.'
    /// </summary>
    [JsonPropertyName("instructions")]
    public string Instructions { get; init; }

    /// <summary>
    /// Links to the relevant reports, by name.
    /// </summary>
    [JsonPropertyName("reports")]
    public List<ReportRelatedReport> Reports { get; init; }
}
