using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Requests;

/// <summary>
/// Defaults of 1 and 50 apply only when the query keys are absent. An explicit 0 binds as given.
/// </summary>
public sealed class ListUsersRequest
{
    /// <summary>
    /// 1-based page number
    /// </summary>
    [FromQuery(Name = "page")]
    [DefaultValue(1)]
    public int Page { get; set; } = 1;

    /// <summary>
    /// Page size (default 50)
    /// </summary>
    [FromQuery(Name = "pageSize")]
    [DefaultValue(50)]
    public int PageSize { get; set; } = 50;
}
