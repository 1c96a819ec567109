using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// Takes the whole number id of the user to update from the route.
/// </summary>
public sealed class GetUserToUpdateByIdRequest
{
    [FromRoute]
    public required int Id { get; set; }
}
