/*
 * JSON claims carried inside a token; an unset expiry stays 0, which TokenVerifier treats as
 * already expired.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Common.Hashing.Tokens;

public class TokenPayload
{
    [JsonPropertyName("sub")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("exp")]
    public long ExpiryUnixTime { get; set; }
}
