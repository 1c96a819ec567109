/*
 * Marks a license as expired; carries no extra data, each constructor forwarding its message and
 * inner exception to Exception unchanged.
 */
using System;

namespace Dalrotix.Licensing.Exceptions;

public class LicenseExpiredException : Exception
{
    public LicenseExpiredException()
    {
    }

    public LicenseExpiredException(string message)
        : base(message)
    {
    }

    public LicenseExpiredException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
