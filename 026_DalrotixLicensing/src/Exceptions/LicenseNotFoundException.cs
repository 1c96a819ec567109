/*
 * Marks a license that could not be found; holds no extra state, its constructors forwarding
 * message and inner exception to Exception.
 */
using System;

namespace Dalrotix.Licensing.Exceptions;

public class LicenseNotFoundException : Exception
{
    public LicenseNotFoundException()
    {
    }

    public LicenseNotFoundException(string message)
        : base(message)
    {
    }

    public LicenseNotFoundException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
