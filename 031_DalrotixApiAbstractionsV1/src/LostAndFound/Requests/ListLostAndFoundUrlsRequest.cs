namespace Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;

/// <summary>
/// Paginated list of URLs behind a specific Lost & Found hint.
/// </summary>
public sealed record ListLostAndFoundUrlsRequest(
    string AuditId,
    int Page = 1,
    int PageSize = 50,
    string? State = null,
    string? UrlFilterId = null
);
