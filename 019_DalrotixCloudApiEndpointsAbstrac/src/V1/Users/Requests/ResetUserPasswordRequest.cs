namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// A record that carries the required email address for a password reset.
/// </summary>
public sealed record ResetUserPasswordRequest
{
    public required string Email { get; set; }
}
