/*
 * Returns a fixed key string from code: one for Administrator, and another for every other key
 * type.
 */
namespace Dalrotix.Identity.Encryption;

public sealed class DevelopmentEncryptionKeyProvider : IEncryptionKeyProvider
{
    public Task<string> GetKey(EncryptionKeyType type)
    {
        return type == EncryptionKeyType.Administrator
            ? Task.FromResult("ADMINISTRATOR_ENCRYPTION_KEY_PLACEHOLDER")
            : Task.FromResult("USER_ENCRYPTION_KEY_PLACEHOLDER");
    }
}
