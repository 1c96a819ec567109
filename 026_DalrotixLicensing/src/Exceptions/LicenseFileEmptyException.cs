/*
 * Marks an empty license file; adds no fields or behaviour, only the three usual constructors that
 * pass message and inner exception through.
 */
using System;

namespace Dalrotix.Licensing.Exceptions;

public class LicenseFileEmptyException : Exception
{
    public LicenseFileEmptyException()
    {
    }

    public LicenseFileEmptyException(string message)
        : base(message)
    {
    }

    public LicenseFileEmptyException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
