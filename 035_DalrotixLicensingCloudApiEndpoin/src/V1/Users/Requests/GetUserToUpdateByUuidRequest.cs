/*
 * Binds a user Uuid from the route. The value may be null.
 */
#pragma warning disable IDE0001

using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class GetUserToUpdateByUuidRequest
{
   [FromRoute] public string? Uuid { get; set; }
}
