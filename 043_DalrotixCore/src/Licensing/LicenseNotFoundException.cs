/*
 * Exception type for a license that cannot be found, marked Serializable, whose three message
 * constructors pass straight through to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Dalrotix.Core.Licensing
{
    [Serializable]
    internal class LicenseNotFoundException : Exception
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

        /// <summary>
        /// Lets the serialization infrastructure rebuild the exception from SerializationInfo.
        /// </summary>
        protected LicenseNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
