/*
 * Audit status as text, with a nullable error and progress.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record AuditStatusResponse(
    string Id,
    string ProjectId,
    string Status,
    string? Error,
    AuditProgressResponse? Progress);
