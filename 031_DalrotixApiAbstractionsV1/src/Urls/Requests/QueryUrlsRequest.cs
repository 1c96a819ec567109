/*
 * Query parameters for an audit's URLs, with an optional filter tree, column list and sort list,
 * plus cursor paging.
 */
namespace Dalrotix.Api.Abstractions.V1.Urls.Requests;

/// <summary>
/// If omitted, pages hold 50 items, no cursor is sent and a total is requested.
/// </summary>
public sealed record QueryUrlsRequest(
    string AuditId,
    FilterRule? Filter = null,
    IReadOnlyList<string>? Columns = null,
    IReadOnlyList<SortField>? Sort = null,
    int PageSize = 50,
    string? Cursor = null,
    bool IncludeTotal = true);
