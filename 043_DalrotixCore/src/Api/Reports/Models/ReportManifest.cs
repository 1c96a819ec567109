using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// A trimmed report payload — the same idea as <see cref="ReportJsonDocument"/>
/// but <em>without</em> the per-row <c>Attributes</c> dictionary. Used for:
/// 
/// - The lists endpoint (every report in an audit, with a summary payload, but no rows)
/// - The schema endpoint (no rows *and* no statistic / hint values — only schemas and metadata).
/// </summary>
public sealed record ReportManifest
{
    /// <summary>
    /// Only the strings and lists get defaults; Description, HintSection, Score, Availability and
    /// RelatedReports stay null unless set, which lets the lighter manifest leave out sections that
    /// do not apply.
    /// </summary>
    public ReportManifest()
    {
        Report = string.Empty;
        Title = string.Empty;

        // Statistics and Data start empty, so a schema-only manifest with no statistics or
        // datasets still emits empty arrays that consumers can enumerate.
        Statistics = [];
        Data = [];
    }

    /// <summary>
    /// The convention-based report class name without the <c>Report</c> suffix, e.g. <c>PageTitleTags</c>.
    /// </summary>
    [JsonPropertyName("report")]
    public string Report { get; init; }

    /// <summary>
    /// The human-facing report title, e.g. <c>Page Titles</c>.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; init; }

    /// <summary>
    /// Descriptive text for the report, suitable for help-text and slideover display.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// Points to the report that contains the data that generated the hints in this report, e.g. Duplicate Titles. 
    /// Only populated for hint reports.
    /// </summary>
    [JsonPropertyName("hintSection")]
    public string? HintSection { get; init; }

    /// <summary>
    /// If present, denotes that this report was scored.
    /// </summary>
    [JsonPropertyName("score")]
    public string? Score { get; init; }

    /// <summary>
    /// If true, this report will be included in the available reports list (e.g. the schema endpoint),
    /// but not in the document. For instance hint-scoring and helpful-message reports.
    /// </summary>
    [JsonPropertyName("excludeFromList")]
    public bool ExcludeFromList { get; init; }

    /// <summary>
    /// A report will be missing from the resulting document when:
    /// - It failed to execute (missing dependency or requirement)
    /// - It requires premium, and we are not a premium audit
    /// - It is partner-only and this license is not an Essential / Partner license
    /// 
    /// This makes it clear to consumers why a report is not included in a document.
    /// </summary>
    [JsonPropertyName("availability")]
    public ManifestAvailability? Availability { get; init; }

    /// <summary>
    /// Summary statistics — the tile data for the report banner.
    /// </summary>
    [JsonPropertyName("statistics")]
    public List<ManifestStatistic> Statistics { get; init; }

    /// <summary>
    /// Schemas for the data tables the report would ship. <c>Pages</c> for example.
    /// </summary>
    [JsonPropertyName("data")]
    public List<ManifestDataset> Data { get; init; }

    /// <summary>
    /// Instructions and Links to relevant hints and reports.
    /// </summary>
    [JsonPropertyName("relatedReports")]
    public ManifestRelatedReports? RelatedReports { get; init; }
}
