using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// Binds paging from the query keys pageSize and page; when they are absent, the defaults are 25
/// items per page and page 1.
/// </summary>
public sealed class FetchUserListRequest
{
    [FromQuery(Name = "pageSize")]
    [DisallowNull]
    public int? PageSize { get; set; } = 25;

    [FromQuery(Name = "page")]
    [DisallowNull]
    public int? PageNumber { get; set; } = 1;
}
