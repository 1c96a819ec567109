/*
 * License context that always reports the Free tier. Whether the API is enabled, and the subject
 * id, come from the two delegates, which run again on each GetCurrent call.
 */
using System;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth
{
    public sealed class LocalLicenseContext : ILicenseContext
    {
        private readonly Func<string?> _subjectProvider;
        private readonly Func<bool> _apiEnabledProvider;

        /// <summary>
        /// Both delegates must be non-null, but either may return any value, including a null
        /// subject.
        /// </summary>
        public LocalLicenseContext(Func<string?> subjectProvider, Func<bool> apiEnabledProvider)
        {
            _subjectProvider = subjectProvider ?? throw new ArgumentNullException(nameof(subjectProvider));
            _apiEnabledProvider = apiEnabledProvider ?? throw new ArgumentNullException(nameof(apiEnabledProvider));
        }

        public LicenseSnapshot GetCurrent()
        {
            return new LicenseSnapshot(
                AccessTier.Free,
                _apiEnabledProvider(),
                _subjectProvider());
        }
    }
}
