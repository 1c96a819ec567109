/*
 * Binds a numeric user id from the route.
 */
#pragma warning disable IDE0001

using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class GetUserToUpdateByIdRequest
{
   [FromRoute] public int Id { get; set; }
}
