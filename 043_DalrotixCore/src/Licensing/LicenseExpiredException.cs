/*
 * Exception type for an expired license, marked Serializable, whose three message constructors
 * pass straight through to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Dalrotix.Core.Licensing
{
    [Serializable]
    internal class LicenseExpiredException : Exception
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

        /// <summary>
        /// Lets the serialization infrastructure rebuild the exception from SerializationInfo.
        /// </summary>
        protected LicenseExpiredException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
