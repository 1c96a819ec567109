/*
 * Immutable paged insight query for one audit and category; defaults are page 1, size 20, Sort
 * "severity", Order "desc", Status "triggered", and no Severity filter.
 */
namespace Dalrotix.Api.Abstractions.V1.Insights.Requests;

public sealed record ListInsightsRequest(
    string AuditId,
    string Category,
    int Page = 1,
    int PageSize = 20,
    string? Severity = null,
    string Sort = "severity",
    string Order = "desc",
    string Status = "triggered"
);
