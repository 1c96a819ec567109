using Serilog;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Security;

/// <summary>
/// Resolves each protected setting to its value, generating and protecting one when there is nothing to read.
/// </summary>
public sealed class ProtectedSettingsStore
{
    private readonly SettingsHelper _settingsHelper;
    private readonly ProtectedSettingProtector _protector;
    private readonly ILogger _logger;

    /// <summary>
    /// Creates the store.
    /// </summary>
    public ProtectedSettingsStore(
        SettingsHelper settingsHelper,
        ProtectedSettingProtector protector,
        ILogger logger
    )
    {
        ArgumentNullException.ThrowIfNull(settingsHelper);
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(logger);

        _settingsHelper = settingsHelper;
        _protector = protector;
        _logger = logger.ForContext(GetType());
    }

    /// <summary>
    /// Returns the plaintext value of a protected setting, generating and persisting it when none is readable.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Read priority.</b> The protected column is read first. When it holds a value, that value is unprotected and wins over any
    /// plaintext copy, and a leftover plaintext column is cleared. Otherwise the plaintext column, or a newly generated value when it is
    /// blank, is protected and stored.
    /// </para>
    /// <para>
    /// <b>Copying over the settings object.</b> Every resolved value lands on the <see cref="Settings" /> object as well as in the
    /// database, so the rest of the app reads the same value. When the database cannot be written the caller still gets a working value,
    /// it is just kept for this run only.
    /// </para>
    /// </remarks>
    /// <exception cref="ProtectedSettingException">
    /// A ciphertext exists but could not be decrypted. The install is broken, and protecting something new would replace the value that
    /// is already configured elsewhere.
    /// </exception>
    public string Resolve(ProtectedSettingDefinition definition, Settings settings, Func<string> generate)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(generate);

        var protectedValue = definition.ReadProtected(settings);

        if (!string.IsNullOrWhiteSpace(protectedValue))
        {
            // Decryption failure throws here, before anything is written, so a broken key ring
            // never triggers generation of a replacement secret.
            var unprotected = _protector.Unprotect(definition.Name, protectedValue);
            var hadLeftoverPlaintext = !string.IsNullOrWhiteSpace(definition.ReadPlaintext(settings));

            // The decrypted value overwrites the in-memory plaintext property, so a stale leftover
            // copy can never be what the rest of the app reads.
            definition.WritePlaintext(settings, unprotected);

            // The database is written only when a plaintext copy was actually present; a normal
            // start with only ciphertext causes no write.
            if (hadLeftoverPlaintext)
            {
                // The existing ciphertext is persisted unchanged; the write exists to clear the
                // plaintext column.
                Persist(definition, protectedValue, "clearing the leftover plaintext");
            }

            return unprotected;
        }

        var plaintext = definition.ReadPlaintext(settings);
        var hadPlaintext = !string.IsNullOrWhiteSpace(plaintext);
        // The generator runs only when both columns are blank, so an existing plaintext secret is
        // migrated rather than replaced.
        var value = hadPlaintext ? plaintext! : generate();
        var ciphertext = _protector.Protect(definition.Name, value);

        Persist(definition, ciphertext, hadPlaintext ? "migrating the stored plaintext" : "storing a newly generated secret");

        // The settings object is updated even when Persist fails, so this run still uses one
        // consistent value and the next start repeats the migration or generation.
        definition.WriteProtected(settings, ciphertext);
        definition.WritePlaintext(settings, value);

        return value;
    }

    private void Persist(ProtectedSettingDefinition definition, string ciphertext, string what)
    {
        // A false return is logged at debug level and otherwise ignored.
        if (_settingsHelper.PersistProtectedSetting(definition.ProtectedColumn, definition.PlaintextColumn, ciphertext))
        {
            _logger.Information("{SettingName}: {What} succeeded", definition.Name, what);
        }
        else
        {
            _logger.Debug("{SettingName}: {What} could not be written to the settings row. The value is in memory for this run only", definition.Name, what);
        }
    }
}
