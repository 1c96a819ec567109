/*
 * Gathers user, subscription and machine identifiers, plus a URL, settings, pre-audit text and
 * version parts, into one licensed configuration request. It can be built empty or filled from a
 * subscription license, and IsValid checks only the three identifiers.
 */
using Dalrotix.License.Abstractions.Subscription;
using System;

namespace Dalrotix.License.Abstractions.Licenses
{
    public class LicensedConfigurationRequest
    {
        public string? Url { get; set; }
        public int? UserId { get; set; }
        public int? SubscriptionId { get; set; }
        public string? MachineId { get; set; }
        public string? Settings { get; set; }
        public string? PreAudit { get; set; }

        #region Formerly versioning, now discarded afterwards

            public int? VersionMajor { get; set; }
            public int? VersionMinor { get; set; }
            public int? VersionBuild { get; set; }

            /// <summary>
            /// Joins the parts only when all three are set, so 2, 5 and 17 give "2.5.17", while any
            /// missing part gives null.
            /// </summary>
            public string? Version => VersionMajor.HasValue && VersionMinor.HasValue && VersionBuild.HasValue
                ? $"{VersionMajor}.{VersionMinor}.{VersionBuild}"
                : null;

        #endregion

        public LicensedConfigurationRequest()
        {
        }

        /// <summary>
        /// UserId comes from the license's assigned user, which may be null, and SubscriptionId
        /// comes from the license's own Id, not its SubscriptionId.
        /// </summary>
        public LicensedConfigurationRequest(SubscriptionLicense license)
        {
            UserId = license.AssignedUserId;
            SubscriptionId = license.Id;
            MachineId = license.MachineId;
        }

        /// <summary>
        /// A null or zero id fails, as does a null or empty MachineId, so a license with no
        /// assigned user fails here.
        /// </summary>
        public bool IsValid()
        {
            if (!UserId.HasValue || UserId.Value == 0) return false;
            if (!SubscriptionId.HasValue || SubscriptionId.Value == 0) return false;
            if (string.IsNullOrEmpty(MachineId)) return false;

            return true;
        }
    }
}
