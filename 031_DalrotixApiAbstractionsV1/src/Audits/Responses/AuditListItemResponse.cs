/*
 * Immutable summary row for one audit; its start, completion and duration fields are nullable.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record AuditListItemResponse(
    string Id,
    string ProjectId,
    string Status,
    int UrlsFound,
    int UrlsAudited,
    DateTime? StartedAt,
    DateTime? CompletedAt,
    int? DurationSeconds,
    DateTime CreatedAt)
{
    /// <summary>
    /// AuditId returns Id, exposing the same value under a second name.
    /// </summary>
    public string AuditId => Id;
}
