/*
 * Immutable full view of one audit, nesting progress, results and score records alongside status,
 * type, optional error, previous-audit link and timing fields.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record AuditResponse(
    string Id,
    string ProjectId,
    string? PreviousAuditId,
    bool HasPrevious,
    string Status,
    string AuditType,
    string? Error,
    DateTime CreatedAt,
    DateTime? StartedAt,
    DateTime? CompletedAt,
    int? DurationSeconds,
    AuditProgressResponse Progress,
    AuditResultsResponse Results,
    AuditScoresResponse Scores);
