/*
 * Carries the recipient's name and email, plus a key, for a server invitation.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class SendUserServerInviteRequest
{
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Key { get; set; }
}
