using Dalrotix.Common.IO;
using Dalrotix.Configuration;
using Dalrotix.Core.Security;

namespace Dalrotix.Core.Api.Internal;

public sealed record AuditDataDirectoryValidationResult(
    string AcceptedPath,
    string? ErrorMessage);

public static class SettingsSaveValidation
{
    /// <summary>
    /// An omitted, empty or unchanged audit data directory is accepted as it is;
    /// otherwise the requested path must be writable, or the saved path is kept.
    /// </summary>
    public static AuditDataDirectoryValidationResult ValidateAuditDataDirectory(
        string? requestedPath,
        string? originalPath)
    {
        // Ordinal comparison, so a path differing only by letter case counts as a change and is
        // checked for writability.
        if (string.IsNullOrEmpty(requestedPath) ||
            string.Equals(requestedPath, originalPath, StringComparison.Ordinal))
        {
            // Passes null or empty straight through; the caller decides what an omitted path
            // means.
            return new AuditDataDirectoryValidationResult(requestedPath!, null);
        }

        if (DirectoryManager.IsWritable(requestedPath))
        {
            return new AuditDataDirectoryValidationResult(requestedPath, null);
        }

        // Keeps the saved path rather than the rejected one, so the error message and the accepted
        // path always agree.
        return new AuditDataDirectoryValidationResult(
            originalPath!,
            $"Dalrotix cannot write to \"{requestedPath}\", so that folder was not saved. " +
            $"The audit data directory is still \"{originalPath}\".");
    }

    /// <summary>
    /// Call after binding the submitted form and before saving; it overwrites the submitted secrets
    /// and rate-limit options with the stored ones.
    /// </summary>
    public static void PreserveServerOwnedFields(Settings submitted, Settings original)
    {
        ArgumentNullException.ThrowIfNull(submitted);
        ArgumentNullException.ThrowIfNull(original);

        // The UI can only represent a value it has decrypted. A null or keychain
        // reference has no plaintext that it can freely write back. Keep both
        // representations of the saved secret so rate limiting and unrelated
        // settings saves do not sever or erase it.
        foreach (var protectedSetting in ProtectedSettings.All)
        {
            // Both plaintext and protected forms are copied unconditionally, so any secret the
            // client sent in this request is replaced by the stored value.
            protectedSetting.WritePlaintext(
                submitted,
                protectedSetting.ReadPlaintext(original));
            protectedSetting.WriteProtected(
                submitted,
                protectedSetting.ReadProtected(original));
        }

        // Always taken from the stored settings; a client value for this flag is ignored.
        submitted.LegacyJwtKeyRetired = original.LegacyJwtKeyRetired;

        // The settings form does not expose the backend's advanced 429
        // recovery controls. Preserve omitted/null values from older clients
        // or optional model fields so a rate-limit email save cannot disable
        // later 429 stop-and-email protection.
        PreserveOmittedRateLimitRecoveryFields(submitted, original);
    }

    private static void PreserveOmittedRateLimitRecoveryFields(Settings submitted, Settings original)
    {
        // Only null values are filled in; an explicit value from the client, including zero, still
        // wins.
        submitted.MaxConsecutiveRateLimitRounds ??=
            original.MaxConsecutiveRateLimitRounds;
        submitted.RateLimitExhaustionAction ??=
            original.RateLimitExhaustionAction;
        submitted.RateLimitInitialCooldownSeconds ??=
            original.RateLimitInitialCooldownSeconds;
        submitted.RateLimitMaxRecoverySeconds ??=
            original.RateLimitMaxRecoverySeconds;
        submitted.MaxRateLimitAttemptsPerUrl ??=
            original.MaxRateLimitAttemptsPerUrl;
    }
}
