/*
 * An exception type whose three constructors pass an optional message and an inner exception to
 * Exception.
 */
namespace Dalrotix.Identity.Encryption;

public class EncryptionKeyException : Exception
{
    public EncryptionKeyException() { }

    public EncryptionKeyException(string message)
        : base(message) { }

    public EncryptionKeyException(string message, Exception inner)
        : base(message, inner) { }
}
