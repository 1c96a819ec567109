/*
 * A contract for fetching a key string asynchronously for a given key type.
 */
namespace Dalrotix.Identity.Encryption;

public interface IEncryptionKeyProvider
{
    Task<string> GetKey(EncryptionKeyType type);
}
