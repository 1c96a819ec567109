namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// Project details response.
/// </summary>
public sealed record ProjectResponse(
    string Id,
    string Name,
    string Url,
    string Description,
    int AuditCount,
    DateTime? LastCrawled,
    ScheduleResponse Schedule);
