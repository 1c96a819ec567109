/*
 * Returns whether a user can be added, with an optional explaining message.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Responses;

public sealed class CanAddUserResponse
{
    public bool Result { get; set; }
    public string? Message { get; set; }
}
