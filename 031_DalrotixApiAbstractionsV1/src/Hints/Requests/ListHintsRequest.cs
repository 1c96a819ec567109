namespace Dalrotix.Api.Abstractions.V1.Hints.Requests;

/// <summary>
/// Query parameters for the hints list endpoint.
/// </summary>
/// <param name="AuditId">Unique audit identifier (required)</param>
/// <param name="Category">Filter by hint category (required)</param>
/// <param name="Page">Page number, default 1</param>
/// <param name="PageSize">Results per page, default 20</param>
/// <param name="Severity">Filter by severity (optional)</param>
/// <param name="Sort">Sort by field, default "severity"</param>
/// <param name="Order">Sort order, default "desc"</param>
/// <param name="Status">Filter by hint status, default "triggered"</param>
public sealed record ListHintsRequest(
    string AuditId,
    string Category,
    int Page = 1,
    int PageSize = 20,
    string? Severity = null,
    string? Sort = "severity",
    string? Order = "desc",
    string? Status = "triggered");
