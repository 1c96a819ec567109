/*
 * Supplies the subject id for management operations from the current license snapshot, and falls
 * back to "local-subject" when the license has none.
 */
using System;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth
{
    public sealed class LicenseManagementSubjectProvider : IManagementSubjectProvider
    {
        public const string DefaultSubjectId = "local-subject";
        private readonly ILicenseContext _licenseContext;

        public LicenseManagementSubjectProvider(ILicenseContext licenseContext)
        {
            _licenseContext = licenseContext ?? throw new ArgumentNullException(nameof(licenseContext));
        }

        public string GetSubjectId()
        {
            string? subjectId = _licenseContext.GetCurrent().SubjectId;
            // The license is read on every call, so a subject that appears later is picked up
            // without a restart.
            return string.IsNullOrWhiteSpace(subjectId) ? DefaultSubjectId : subjectId;
        }
    }
}
