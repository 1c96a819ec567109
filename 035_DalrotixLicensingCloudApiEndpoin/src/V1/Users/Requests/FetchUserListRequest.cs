/*
 * Reads paging options for the user list from the query string.
 */
#pragma warning disable IDE0001

using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class FetchUserListRequest
{
    /// <summary>
    /// The query keys are "pageSize" and "page". When a key is missing, the values stay at 25 and
    /// 1.
    /// </summary>
    [FromQuery(Name = "pageSize")]
    public int? PageSize { get; set; } = 25;
    [FromQuery(Name = "page")]
    public int? PageNumber { get; set; } = 1;
}
