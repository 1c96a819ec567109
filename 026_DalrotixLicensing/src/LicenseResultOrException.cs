/*
 * Holds either a result of T or an exception. Converting to T rethrows the stored exception, and a
 * default-constructed instance holds an InvalidOperationException, so reading one that was never
 * assigned throws.
 */
using System;

namespace Dalrotix.Licensing
{
    public class LicenseResultOrException<T>
    {
        private readonly T _result;

        public LicenseResultOrException() : this(new InvalidOperationException("A LicenseResultOrException class has been accessed before it is assigned to."))
        {
        }

        /// <summary>
        /// A null T still counts as a result and leaves IsException false.
        /// </summary>
        public LicenseResultOrException(T result)
        {
            _result = result;
        }

        public LicenseResultOrException(Exception exception)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public bool IsException => Exception != null;

        public Exception Exception { get; private set; }

        public static implicit operator T(LicenseResultOrException<T> value)
        {
            if (value.IsException)
            {
                throw value.Exception;
            }

            return value._result;
        }

        public static implicit operator LicenseResultOrException<T>(T result) => new(result);
    }
}
