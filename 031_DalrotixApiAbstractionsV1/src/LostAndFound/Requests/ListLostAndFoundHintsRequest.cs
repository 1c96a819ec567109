namespace Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;

/// <summary>
/// Paginated list of aggregated change hints, optionally filtered by type / category and sortable.
/// </summary>
public sealed record ListLostAndFoundHintsRequest(
    string AuditId,
    int Page = 1,
    int PageSize = 20,
    string? Type = null,
    string? Category = null,
    string? Sort = null,
    string? Order = null
);
