/*
 * Immutable record holding one audit's identifiers, status, score and breakdown sub-records, a
 * comparison record, and nullable start, completion and duration values.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record AuditSummaryResponse(
    string AuditId,
    string ProjectId,
    string Status,
    AuditScoresResponse Scores,
    UrlBreakdownResponse UrlBreakdown,
    HintsBreakdownResponse HintsBreakdown,
    AuditComparisonResponse ComparisonToPrevious,
    DateTime? StartedAt,
    DateTime? CompletedAt,
    int? DurationSeconds);
