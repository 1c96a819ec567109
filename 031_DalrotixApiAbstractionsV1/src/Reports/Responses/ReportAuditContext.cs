/*
 * Immutable record describing one audit run, with nullable fields for an earlier run.
 */
namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportAuditContext(
    string WebsiteUrl,
    string CompletedAt,
    string? PreviousCompletedAt,
    int? TotalUrlsCrawled,
    string? AuditUuid,
    string? PreviousAuditUuid,
    bool HasPrevious)
{
    /// <summary>
    /// Returns AuditUuid unchanged.
    /// </summary>
    public string? AuditId => AuditUuid;

    public string? PreviousAuditId => PreviousAuditUuid;
}
