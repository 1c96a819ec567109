using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// Points to another report by slug, optionally with a human label suitable for
/// rendering as a link or related-report chip.
/// </summary>
public sealed record ReportRelatedReport
{
    /// <summary>
    /// Title is declared nullable yet starts as an empty string, so it is null only when a caller
    /// sets it to null explicitly; a title left unset arrives as "".
    /// </summary>
    public ReportRelatedReport()
    {
        Title = string.Empty;
        // Report is non-nullable and defaults to "", so a link created without a target still
        // serialises, but with an empty slug.
        Report = string.Empty;
    }

    /// <summary>
    /// Human-facing title of the target report, ready for use as a link label, e.g. <c>Page Titles</c>.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>
    /// The convention-based slug of the target report, e.g. <c>PageTitleTags</c>.
    /// </summary>
    [JsonPropertyName("report")]
    public string Report { get; init; }
}
