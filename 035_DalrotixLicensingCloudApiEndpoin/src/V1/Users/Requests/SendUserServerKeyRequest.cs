/*
 * Carries the recipient's name and email, plus a key, to send a server key.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class SendUserServerKeyRequest
{
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Key { get; set; }
}
