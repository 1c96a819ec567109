/*
 * Returns the one string given to its constructor for every key type, whatever type is requested.
 */
namespace Dalrotix.Identity.Encryption;

public sealed class VaultEncryptionKeyProvider : IEncryptionKeyProvider
{
    private readonly string _secretKeyHash;
    private readonly Serilog.ILogger _logger;

    public VaultEncryptionKeyProvider(string secretKeyHash, Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _secretKeyHash = secretKeyHash;
        _logger = logger;
    }

    public async Task<string> GetKey(EncryptionKeyType type)
    {
        // A null or blank value is logged as fatal and null is returned, not thrown;
        // SecurityGuard.GetEncryptionKey then turns that null into an exception.
        if (string.IsNullOrWhiteSpace(_secretKeyHash))
        {
            _logger.Fatal("[VaultEncryptionKeyProvider.GetKey] SecretKeyHash was null or empty");
            return null;
        }

        return _secretKeyHash;
    }
}
