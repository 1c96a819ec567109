namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// Carries an optional name, email and key for a user server invite; each of them may be null.
/// </summary>
public sealed class SendUserServerInviteRequest
{
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Key { get; set; }
}
