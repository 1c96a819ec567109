using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace Dalrotix.Core.Security;

/// <summary>
/// Wraps the ASP.NET Core Data Protection stack so a plain text setting can be turned into ciphertext and back.
/// </summary>
public sealed class ProtectedSettingProtector
{
    /// <summary>
    /// The prefix for every Data Protection purpose this service uses. A protector only unprotects ciphertext created with the same
    /// purpose string, so this makes every secret its own self contained key space. Changing a purpose string orphans every ciphertext
    /// created under it.
    /// </summary>
    public const string PurposePrefix = "Dalrotix.Desktop.ProtectedSetting.";

    /// <summary>
    /// Protectors are created per call from this provider rather than cached, so each setting name
    /// maps to its own purpose.
    /// </summary>
    private readonly IDataProtectionProvider _provider;

    /// <summary>
    /// Creates the protector.
    /// </summary>
    public ProtectedSettingProtector(IDataProtectionProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);

        _provider = provider;
    }

    /// <summary>
    /// Protects a value.
    /// </summary>
    public string Protect(string settingName, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingName);
        // Empty or whitespace values are rejected, so a blank secret can never be stored as
        // ciphertext and later be read back as a real value.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        return ProtectorFor(settingName).Protect(value);
    }

    /// <summary>
    /// Unprotects a value that was protected with <see cref="Protect" />.
    /// </summary>
    /// <exception cref="ProtectedSettingException">
    /// The ciphertext could not be decrypted under this install's key ring, or was not valid ciphertext at all.
    /// </exception>
    public string Unprotect(string settingName, string protectedValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingName);
        // A blank protected value is an argument error, not a decryption failure; callers treat
        // blank as "nothing stored" before calling.
        ArgumentException.ThrowIfNullOrWhiteSpace(protectedValue);

        try
        {
            return ProtectorFor(settingName).Unprotect(protectedValue);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            throw ProtectedSettingException.CouldNotDecrypt(settingName, exception);
        }
    }

    private IDataProtector ProtectorFor(string settingName)
    {
        // The purpose is the prefix plus the setting name, so renaming a definition's Name orphans
        // its existing ciphertext.
        return _provider.CreateProtector(PurposePrefix + settingName);
    }
}
