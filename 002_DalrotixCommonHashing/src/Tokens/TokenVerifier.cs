/*
 * Checks a mac:payload token by decoding both base64url parts, recomputing the keyed Blake3 MAC
 * over the payload bytes and comparing it in fixed time, and only then deserializing the JSON and
 * rejecting it if it has expired.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dalrotix.Common.Hashing.Tokens;

public static class TokenVerifier
{
    public static bool TryVerify(string token, ReadOnlySpan<byte> key, out TokenPayload? payload, int macLength = 16)
    {
        payload = null;

        if (string.IsNullOrWhiteSpace(token) || key.Length != 32)
            return false;

        var parts = token.Split(':');
        if (parts.Length != 2)
            return false;

        try
        {
            // Maps base64url characters back to standard base64 and restores padding so
            // Convert.FromBase64String accepts them; malformed input throws and the catch turns
            // that into false.
            var macBytes = Convert.FromBase64String(PadBase64(parts[0].Replace('-', '+').Replace('_', '/')));
            var payloadBytes = Convert.FromBase64String(PadBase64(parts[1].Replace('-', '+').Replace('_', '/')));

            if (macBytes.Length != macLength)
                return false;

            Span<byte> computedMac = stackalloc byte[macLength];
            using var hasher = Blake3.Hasher.NewKeyed(key);
            hasher.Update(payloadBytes);
            hasher.Finalize(computedMac);

            if (!CryptographicOperations.FixedTimeEquals(macBytes, computedMac))
                return false;

            payload = JsonSerializer.Deserialize<TokenPayload>(payloadBytes);
            if (payload == null)
                return false;

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An expiry equal to the current second still passes, because only strictly earlier
            // times fail.
            if (payload.ExpiryUnixTime < now)
            {
                payload = null;
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string PadBase64(string base64Url)
    {
        // Rounds the length up to a multiple of four, so 6 characters become 8 with two '='.
        return base64Url.PadRight((base64Url.Length + 3) / 4 * 4, '=');
    }
}
