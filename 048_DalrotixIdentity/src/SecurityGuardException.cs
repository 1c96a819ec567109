/*
 * An exception type whose three constructors pass an optional message and an inner exception to
 * Exception.
 */
namespace Dalrotix.Identity;

public class SecurityGuardException : Exception
{
    public SecurityGuardException() { }

    public SecurityGuardException(string message)
        : base(message) { }

    public SecurityGuardException(string message, Exception inner)
        : base(message, inner) { }
}
