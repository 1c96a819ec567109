/*
 * Entry point for password hashing. Each call fetches the key for the configured type from the
 * provider, builds a SaltedPassword with the creation time's Ticks as the identifier, and hands it
 * to a new PasswordHasher. Because the ticks act as the salt, verifying needs the exact DateTime
 * used when the hash was created. Failures are logged with the password length and the timestamp,
 * never the password itself, and come back as null or false rather than being thrown.
 */
using Dalrotix.Identity.Encryption;
using Dalrotix.Identity.Hashing;

namespace Dalrotix.Identity;

public interface ISecurityGuard
{
    Task<string?> CreatePasswordHash(string password, DateTime creationDateTime);

    Task<bool> Verify(string password, string? passwordHash, DateTime passwordCreationDateTime);
}

public sealed class SecurityGuard : ISecurityGuard
{
    private readonly Serilog.ILogger _logger;
    private readonly IEncryptionKeyProvider _encryptionKeyProvider;
    private readonly EncryptionKeyType _type;

    public SecurityGuard(
        Serilog.ILogger logger,
        IEncryptionKeyProvider encryptionKeyProvider,
        EncryptionKeyType type)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(encryptionKeyProvider);

        _logger = logger.ForContext<SecurityGuard>();
        _encryptionKeyProvider = encryptionKeyProvider;
        _type = type;
    }

    public async Task<string?> CreatePasswordHash(string password, DateTime passwordCreationDateTime)
    {
        var log = _logger
            .ForContext("PasswordLength", password?.Length ?? 0)
            .ForContext("PasswordCreationDateTime", passwordCreationDateTime);

        try
        {
            var encryptionKey = await GetEncryptionKey();
            // Ticks such as 638000000000000000 become the string appended to the password; a
            // DateTime that differs by even one tick will not verify.
            var saltedPassword = new SaltedPassword(passwordCreationDateTime.Ticks.ToString(), password);
            var hasher = new PasswordHasher(log, encryptionKey);
            return hasher.Hash(saltedPassword);
        }
        catch (Exception exception)
        {
            // Any failure ends here, such as a missing key, a non-Base64 key or a null password,
            // and the method then returns null.
            log.Error(exception, "Failed to create password hash");
        }

        return null;
    }

    public async Task<bool> Verify(string password, string? passwordHash, DateTime passwordCreationDateTime)
    {
        var log = _logger
            .ForContext("PasswordLength", password?.Length ?? 0)
            .ForContext("HasPasswordHash", !string.IsNullOrWhiteSpace(passwordHash))
            .ForContext("PasswordCreationDateTime", passwordCreationDateTime);

        try
        {
            // Empty input throws into the catch below, so Verify returns false instead of
            // throwing.
            ArgumentException.ThrowIfNullOrEmpty(password);
            ArgumentException.ThrowIfNullOrEmpty(passwordHash);

            var encryptionKey = await GetEncryptionKey();
            var saltedPassword = new SaltedPassword(passwordCreationDateTime.Ticks.ToString(), password);
            var hasher = new PasswordHasher(log, encryptionKey);
            return hasher.Validate(saltedPassword, passwordHash);
        }
        catch (Exception exception)
        {
            log.Error(exception, "Verify password and hash failed");
            return false;
        }
    }

    private async Task<string> GetEncryptionKey()
    {
        // A null or empty key becomes SecurityGuardException, which both public methods catch and
        // log.
        var encryptionKey = await _encryptionKeyProvider.GetKey(_type);
        if (string.IsNullOrEmpty(encryptionKey))
        {
            throw new SecurityGuardException("Encryption Key was null or empty");
        }

        return encryptionKey;
    }
}
