namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// This data transfer object is used by the Dalrotix application client to send a user's Server
/// license key to the Cloud Application Server when a cloud user is invited to make a
/// copy of their Server activation key.
///
/// The naming of the object and its properties should, in theory, match those used by
/// the client.
/// </summary>
public sealed class SendUserServerKeyRequest
{
    /// <summary>
    /// All three fields are nullable, so a client that omits one still produces an object; handlers
    /// must check for null.
    /// </summary>
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Key { get; set; }
}
