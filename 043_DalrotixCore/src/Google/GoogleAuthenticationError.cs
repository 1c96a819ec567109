using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google;

/// <summary>
/// The OAuth error body Google's token and revoke endpoints return ("invalid_grant" once a grant is revoked or expired).
/// </summary>
public class GoogleAuthenticationError
{
    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("error_description")]
    public string Description { get; set; }
}
