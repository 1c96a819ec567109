/*
 * Carries the email and password for a login. Both may be null.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class UserLoginRequest
{
    public string? Email { get; set; }
    public string? Password { get; set; }
}
