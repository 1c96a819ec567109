/*
 * Exception type for an empty license file, marked Serializable, whose three message constructors
 * pass straight through to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Dalrotix.Core.Licensing
{
    [Serializable]
    internal class LicenseFileEmptyException : Exception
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

        /// <summary>
        /// Lets the serialization infrastructure rebuild the exception from SerializationInfo.
        /// </summary>
        protected LicenseFileEmptyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
