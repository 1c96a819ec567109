using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace Dalrotix.Core.Security;

/// <summary>
/// Bootstraps one local installation's own service credential before its long-lived stream is published.
/// </summary>
public sealed record RelayInstallationEnrollment(
    string RelayInstallationId,
    string CredentialId,
    string Credential,
    int UserId,
    int Generation,
    DateTimeOffset ExpiresAt
)
{
    /// <summary>
    /// The enrollment payload version.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Returns whether the enrollment is complete, correctly prefixed with its credential identifier, and not expired.
    /// </summary>
    public bool IsValid(DateTimeOffset now)
    {
        if (!IsRelayInstallationId(RelayInstallationId))
        {
            return false;
        }

        if (!TryGetCredentialId(Credential, out var credentialId))
        {
            return false;
        }

        return string.Equals(credentialId, CredentialId, StringComparison.Ordinal)
               && UserId > 0
               && Generation > 0
               && ExpiresAt > now;
    }

    private static bool IsRelayInstallationId(string value)
    {
        // Exactly 32 lowercase hex characters; uppercase hex is rejected.
        if (value is not { Length: 32 })
        {
            return false;
        }

        foreach (var character in value)
        {
            if (character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryGetCredentialId(string credential, out string credentialId)
    {
        credentialId = string.Empty;

        // Layout is "ric_" plus a 22-character id, one underscore and a 43-character secret: 4 +
        // 22 + 1 + 43 = 70.
        if (credential is not { Length: 70 } || !credential.StartsWith("ric_", StringComparison.Ordinal))
        {
            return false;
        }

        var tokenData = credential.AsSpan(start: 4);
        // The separator must sit at offset 22 of the part after the prefix, which is offset 26 of
        // the whole credential.
        if (tokenData[22] != '_' || !IsUrlSafe(tokenData[..22]) || !IsUrlSafe(tokenData[23..]))
        {
            return false;
        }

        // The embedded id must match CredentialId exactly, tying the credential to its declared
        // identifier.
        credentialId = tokenData[..22].ToString();

        return true;
    }

    private static bool IsUrlSafe(ReadOnlySpan<char> value)
    {
        foreach (var character in value)
        {
            // Letters, digits, '-' and '~' are accepted. '_' is not, so the separator cannot
            // appear inside either half.
            if (!char.IsAsciiLetterOrDigit(character) && character is not '-' and not '~')
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// Encrypts an enrollment bundle for transfer through the local relay bootstrap API.
/// </summary>
public sealed class RelayInstallationEnrollmentProtector
{
    /// <summary>
    /// The Data Protection purpose. Changing it intentionally invalidates existing bundles.
    /// </summary>
    public const string Purpose = "Dalrotix.Desktop.RelayInstallationEnrollment.v1";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so Protect and TryUnprotect
    /// must share this instance to round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly IDataProtector _protector;

    /// <summary>
    /// Creates the enrollment protector.
    /// </summary>
    public RelayInstallationEnrollmentProtector(IDataProtectionProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);

        _protector = provider.CreateProtector(Purpose);
    }

    /// <summary>
    /// Protects one valid, unexpired enrollment bundle.
    /// </summary>
    public string Protect(RelayInstallationEnrollment enrollment)
    {
        ArgumentNullException.ThrowIfNull(enrollment);

        // Validation uses the current UTC time, so a bundle that is already expired is never
        // encrypted.
        if (!enrollment.IsValid(DateTimeOffset.UtcNow))
        {
            throw new ArgumentException("Relay installation enrollment is invalid or expired.", nameof(enrollment));
        }

        // The version is wrapped with the enrollment, so a changed payload shape can be rejected
        // on read instead of misread.
        var payload = new ProtectedEnrollment(RelayInstallationEnrollment.Version, enrollment);
        var plaintext = JsonSerializer.Serialize(payload, SerializerOptions);

        return _protector.Protect(plaintext);
    }

    /// <summary>
    /// Decrypts an enrollment bundle.
    /// </summary>
    /// <returns><c>null</c> when the bundle is malformed or was not protected by this installation.</returns>
    public RelayInstallationEnrollment? TryUnprotect(string protectedEnrollment)
    {
        if (string.IsNullOrWhiteSpace(protectedEnrollment))
        {
            return null;
        }

        try
        {
            var plaintext = _protector.Unprotect(protectedEnrollment);
            var payload = JsonSerializer.Deserialize<ProtectedEnrollment>(plaintext, SerializerOptions);

            // A version mismatch or a JSON null yields null, like a decryption failure. The
            // decrypted enrollment is not revalidated here, so expiry is left to the caller.
            return payload?.Version == RelayInstallationEnrollment.Version ? payload.Enrollment : null;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            return null;
        }
    }

    private sealed record ProtectedEnrollment(int Version, RelayInstallationEnrollment Enrollment);
}
