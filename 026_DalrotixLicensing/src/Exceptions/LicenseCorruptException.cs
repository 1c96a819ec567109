/*
 * Marks a license as corrupt; adds no state, and its three constructors pass an optional message
 * and inner exception to Exception.
 */
using System;

namespace Dalrotix.Licensing.Exceptions;

public class LicenseCorruptException : Exception
{
    public LicenseCorruptException()
    {
    }

    public LicenseCorruptException(string message)
        : base(message)
    {
    }

    public LicenseCorruptException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
