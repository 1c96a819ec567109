/*
 * Exception type for a corrupt license, marked Serializable, whose three message constructors pass
 * straight through to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Dalrotix.Core.Licensing
{
    [Serializable]
    internal class LicenseCorruptException : Exception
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

        /// <summary>
        /// Lets the serialization infrastructure rebuild the exception from SerializationInfo.
        /// </summary>
        protected LicenseCorruptException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
