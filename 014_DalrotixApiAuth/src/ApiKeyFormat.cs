using System.Security.Cryptography;

namespace Dalrotix.Api.Auth;

/// <summary>Generates the API key format <c>sk_{keyId}_{secret}</c>. The <c>keyId</c>
/// is the stored lookup identifier and the secret half is a 24-byte CSPRNG value
/// (OWASP: a generator MUST use a CSPRNG, and the secret MUST have at least 128
/// bits of entropy). This prefix + identifier structure is the standard pattern
/// (used by Stripe and GitHub) that lets revocation and rotation be tracked against
/// a specific key. Pure, no I/O, no environment. The generated string is returned
/// once by the create and rotate operations and is never stored.</summary>
public static class ApiKeyFormat
{
    /// <summary>The prefix every generated key starts with.</summary>
    public const string Prefix = "sk_";

    /// <summary>Bytes of the random key id (the lookup column).</summary>
    private const int KeyIdBytes = 9;

    /// <summary>Bytes of the random secret (128 bits of entropy plus margin).</summary>
    private const int SecretBytes = 24;

    /// <summary>Generates a new key id and full secret string. The caller stores the
    /// <see cref="TryParseKeyId"/> result and a hash of the secret; the returned
    /// secret string itself is to be displayed once and discarded.</summary>
    public static (string KeyId, string SecretString) Generate()
    {
        // Nine bytes encode to exactly 12 Base64 characters with no '=' padding, and the alphabet
        // used never contains '_', so the id can be split off at the first underscore after the
        // prefix.
        var keyId = ToUrlSafe(RandomNumberGenerator.GetBytes(KeyIdBytes));
        // Twenty-four bytes encode to exactly 32 characters, also unpadded.
        var secret = ToUrlSafe(RandomNumberGenerator.GetBytes(SecretBytes));
        // Result is "sk_" + 12 + "_" + 32 = 48 characters.
        return (keyId, $"{Prefix}{keyId}_{secret}");
    }

    /// <summary>Extracts the lookup key id from a presented secret string, or null
    /// when it does not follow the format. The authenticator indexes its store on
    /// the returned value.</summary>
    public static string? TryParseKeyId(string presentedSecret)
    {
        // Null, empty, whitespace or wrongly prefixed input yields null rather than throwing.
        if (string.IsNullOrWhiteSpace(presentedSecret)
            || !presentedSecret.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var remainder = presentedSecret.AsSpan(Prefix.Length);
        var separator = remainder.IndexOf('_');
        // A separator at index 0 (an empty id, as in "sk__x") or no separator at all gives null;
        // only the prefix and separator are checked, not the secret half.
        return separator <= 0 ? null : remainder[..separator].ToString();
    }

    /// <summary>Converts bytes to URL-safe Base64 (no padding) for header and UI use.</summary>
    private static string ToUrlSafe(byte[] bytes)
    {
        // '/' becomes '~' here, so generated ids and secrets never contain '_'.
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '~')
            .TrimEnd('=');
    }
}
