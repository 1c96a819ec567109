/*
 * Sealed exception carrying only a caller-supplied message, with no inner exception.
 */
using System;

namespace Dalrotix.Secrets.Exceptions
{
    public sealed class VaultUserSecretsMissingException : Exception
    {
        public VaultUserSecretsMissingException(string message) : base(message)
        {
        }
    }
}
