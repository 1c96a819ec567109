namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// Carries the required email and password used for a user login.
/// </summary>
public sealed class UserLoginRequest
{
    public required string Email { get; set; }
    public required string Password { get; set; }
}
