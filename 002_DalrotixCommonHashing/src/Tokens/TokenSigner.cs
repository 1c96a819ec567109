/*
 * Builds a token by serializing the payload to JSON, computing a keyed Blake3 MAC over those UTF-8
 * bytes, and joining the base64url MAC and payload with a colon.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalrotix.Common.Hashing.Tokens;
public static class TokenSigner
{
    public static string Sign(TokenPayload payload, ReadOnlySpan<byte> key, int macLength = 16)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must be exactly 32 bytes.", nameof(key));

        var json = JsonSerializer.Serialize(payload);
        var payloadBytes = Encoding.UTF8.GetBytes(json);

        // macLength sets how many MAC bytes are produced, and the verifier must be given the same
        // value.
        Span<byte> macBytes = stackalloc byte[macLength];
        using var hasher = Blake3.Hasher.NewKeyed(key);
        hasher.Update(payloadBytes);
        hasher.Finalize(macBytes);

        var macPart = Base64Encoder.ToBase64Url(macBytes);
        var payloadPart = Base64Encoder.ToBase64Url(payloadBytes);

        return $"{macPart}:{payloadPart}";
    }
}
