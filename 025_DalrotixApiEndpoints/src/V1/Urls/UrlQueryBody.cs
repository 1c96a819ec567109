using System.Collections.Generic;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;

namespace Dalrotix.Api.Endpoints.V1.Urls;

/// <summary>
/// Query-side body shape for <c>POST /v1/audits/{id}/urls/query</c>.
/// </summary>
/// <param name="Filter">Filter tree (null = match all).</param>
/// <param name="Columns">Columns to return (null = default).</param>
/// <param name="Sort">Sort specification.</param>
/// <param name="PageSize">Page size (default 50).</param>
/// <param name="Cursor">Pagination cursor (null for first page).</param>
/// <param name="IncludeTotal">Whether to include total count.</param>
public sealed record UrlQueryBody(
    FilterRule? Filter = null,
    IReadOnlyList<string>? Columns = null,
    IReadOnlyList<SortField>? Sort = null,
    int? PageSize = null,
    string? Cursor = null,
    bool? IncludeTotal = null);
