namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// Names the user to log out by id; SessionId defaults to an empty string.
/// </summary>
public sealed class UserLogoutRequest
{
    public required int UserId { get; set; }
    public string SessionId { get; set; } = string.Empty;
}
