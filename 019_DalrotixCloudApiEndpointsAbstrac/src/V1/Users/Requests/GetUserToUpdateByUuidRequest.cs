using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// Takes the string Uuid of the user to update from the route.
/// </summary>
public sealed class GetUserToUpdateByUuidRequest
{
    [FromRoute]
    public required string Uuid { get; set; }
}
