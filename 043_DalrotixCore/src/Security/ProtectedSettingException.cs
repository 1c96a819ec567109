namespace Dalrotix.Core.Security;

/// <summary>
/// A protected setting's ciphertext could not be unprotected.
/// </summary>
/// <remarks>
/// <para>
/// This is the one failure that must never be answered by generating a fresh value. A Data Protection key ring that is missing or
/// damaged makes every ciphertext under it undecryptable, so generating a new secret would silently replace the value that is already
/// configured elsewhere, and every use of it would then fail with an authentication error that does not point at the cause. Failing fast
/// makes a broken install obvious instead.
/// </para>
/// </remarks>
public sealed class ProtectedSettingException : Exception
{
    /// <summary>
    /// The Data Protection purpose suffix, not the values themselves.
    /// </summary>
    public string SettingName { get; private init; } = string.Empty;

    /// <inheritdoc />
    public ProtectedSettingException() : base("A protected settings value could not be decrypted.")
    {
    }

    /// <inheritdoc />
    public ProtectedSettingException(string message) : base(message)
    {
    }

    /// <inheritdoc />
    public ProtectedSettingException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Creates the exception for a value that could not be decrypted.
    /// </summary>
    public static ProtectedSettingException CouldNotDecrypt(string settingName, Exception innerException)
    {
        // The message names the setting and the likely causes but never the ciphertext or the
        // value, and the inner exception is kept so the underlying Data Protection or format error
        // still reaches the log. SettingName is set here, since the public constructors leave it
        // empty.
        return new ProtectedSettingException(
            "The protected settings value '" + settingName + "' could not be decrypted. The Data Protection key ring under the Dalrotix data directory is missing, corrupt, or belongs to a different installation.",
            innerException
        ) { SettingName = settingName };
    }
}
