/*
 * Returns the identity of the signed-in user, whether they are the owner, and the server id they
 * belong to.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Responses;

public sealed class UserLoginResponse
{
    public string? Uuid { get; set; }
    public int UserId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool IsOwner { get; set; }
    public int ServerId { get; set; }
}
