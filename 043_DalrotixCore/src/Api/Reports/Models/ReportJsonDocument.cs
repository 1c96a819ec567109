using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// The full JSON-serialisation target for a single report. Holds everything 
/// that the consumer needs: hints, statistics, score, audit metadata, 
/// related-report links, and the data tables.
/// </summary>
public sealed record ReportJsonDocument
{
    /// <summary>
    /// Every reference-typed member starts non-null, so a document built with only a few
    /// initialisers still serialises as empty strings, empty objects and empty arrays rather than
    /// JSON nulls, and consumers can iterate without null checks.
    /// </summary>
    public ReportJsonDocument()
    {
        Report = string.Empty;
        Title = string.Empty;
        // Audit and Availability get default instances rather than null, so both objects are
        // always present in the output even when a report sets neither.
        Audit = new ReportAuditMetadata();
        Availability = new ReportAvailability();

        // Collection expressions give each instance its own empty list; records copied with a
        // with-expression share these same list references, so mutating a copy's list also changes
        // the original.
        HintPriorities = [];
        HintTypes = [];
        Statistics = [];
        Hints = [];
        Data = [];
        // RelatedReports is always an object here, never null, unlike ReportManifest where the
        // same section is nullable and may be absent.
        RelatedReports = new ReportRelatedReports();
    }

    /// <summary>
    /// Schema version of the document, e.g. 1. <see cref="ReportJsonSchema"/> is the source of truth.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }
    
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
    /// Columnar audit-tied metadata (LighthouseData, ChromeExtractionData, etc), 
    /// which only gets included if relevant for a given report.
    /// </summary>
    [JsonPropertyName("audit")]
    public ReportAuditMetadata Audit { get; init; }

    /// <summary>
    /// Reflects reasons this report was omitted from the document.
    /// </summary>
    [JsonPropertyName("availability")]
    public ReportAvailability Availability { get; init; }

    /// <summary>
    /// The score (0-100) calculated for this report, if it is a scored report. 
    /// </summary>
    [JsonPropertyName("score")]
    public int? Score { get; init; }

    /// <summary>
    /// If true, report was scored.
    /// </summary>
    [JsonPropertyName("scored")]
    public bool Scored { get; init; }

    /// <summary>
    /// The <c>PreviousCrawl</c> score, when present.
    /// </summary>
    [JsonPropertyName("previousScore")]
    public int? PreviousScore { get; init; }

    /// <summary>
    /// <c>Score - PreviousScore</c>. Sign and magnitude communicate progress.
    /// </summary>
    [JsonPropertyName("scoreChange")]
    public int? ScoreChange { get; init; }

    /// <summary>
    /// Distinct <c>HintPriority</c> strings in order of discovery, with hint counts.
    /// </summary>
    [JsonPropertyName("hintPriorities")]
    public List<ReportCountSeries> HintPriorities { get; init; }

    /// <summary>
    /// Distinct <c>HintType</c> strings in order of discovery, with hint counts.
    /// </summary>
    [JsonPropertyName("hintTypes")]
    public List<ReportCountSeries> HintTypes { get; init; }

    /// <summary>
    /// Summary statistics — the tile data for the report banner.
    /// </summary>
    [JsonPropertyName("statistics")]
    public List<ReportStatistic> Statistics { get; init; }

    /// <summary>
    /// Hint definitions that fired during the audit. Each carries its own
    /// <c>Examples</c>, sorted by priority.
    /// </summary>
    [JsonPropertyName("hints")]
    public List<ReportHint> Hints { get; init; }

    /// <summary>
    /// Data tables, each with its own columns and rows, e.g. <c>Pages</c>, <c>Images</c>, etc.
    /// </summary>
    [JsonPropertyName("data")]
    public List<ReportDataset> Data { get; init; }

    /// <summary>
    /// Instructions and Links to relevant hints and reports.
    /// </summary>
    [JsonPropertyName("relatedReports")]
    public ReportRelatedReports RelatedReports { get; init; }
}
