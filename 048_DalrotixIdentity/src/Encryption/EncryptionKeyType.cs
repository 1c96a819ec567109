/*
 * Chooses which key a provider returns: the user key or the administrator key.
 */
namespace Dalrotix.Identity.Encryption;

public enum EncryptionKeyType
{
    User,
    Administrator
}
