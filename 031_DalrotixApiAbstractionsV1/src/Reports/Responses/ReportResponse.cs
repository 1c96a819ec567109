/*
 * Immutable records that describe one full report: a schema version, text fields, audit and
 * availability context, nullable scores, lists of series, statistics, hints and datasets, and
 * related reports.
 */
using System.Collections.Generic;

namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

/// <summary>
/// The scores are nullable and sit beside a separate Scored flag, but the record does not enforce
/// any link between them.
/// </summary>
public sealed record ReportResponse(
    int SchemaVersion,
    string Report,
    string Title,
    string Description,
    ReportAuditContext Audit,
    ReportAvailabilityResponse Availability,
    int? Score,
    int? PreviousScore,
    int? ScoreChange,
    bool Scored,
    IReadOnlyList<ReportCountSeriesResponse> HintPriorities,
    IReadOnlyList<ReportCountSeriesResponse> HintTypes,
    IReadOnlyList<ReportStatisticResponse> Statistics,
    IReadOnlyList<ReportHintResponse> Hints,
    IReadOnlyList<ReportDatasetResponse> Data,
    ReportRelatedReportsResponse RelatedReports);

/// <summary>
/// Each value is a nullable long, so a statistic may lack any of them.
/// </summary>
public sealed record ReportStatisticResponse(string Name, long? Current, long? Previous, long? Change);
