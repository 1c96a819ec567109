/*
 * An exception type whose three constructors pass an optional message and an inner exception to
 * Exception.
 */
namespace Dalrotix.Identity.Hashing;

public class PasswordHashingException : Exception
{
    public PasswordHashingException() { }

    public PasswordHashingException(string message)
        : base(message) { }

    public PasswordHashingException(string message, Exception inner)
        : base(message, inner) { }
}
