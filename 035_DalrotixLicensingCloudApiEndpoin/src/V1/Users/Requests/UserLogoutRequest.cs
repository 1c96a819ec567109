/*
 * Names the user id and session to end. The session defaults to an empty string.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class UserLogoutRequest
{
    public int UserId { get; set; }
    public string SessionId { get; set; } = string.Empty;
}
