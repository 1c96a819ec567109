using System;

namespace Dalrotix.License.Abstractions.WebsiteAudit
{
    public class AuditFinishedRequest
    {
        public String Email { get; set; }
        public String Url { get; set; }
        public int? UserId { get; set; }
        public int? SubscriptionLicenseId { get; set; }
        public string MachineId { get; set; }
        public string MachineName { get; set; }

        /// <summary>
        /// Tells the server the project associated with the audit and will record as such
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// Tells the server the project associated with the audit and will record as such
        /// </summary>
        public string ProjectUrl { get; set; }

        /// <summary>
        /// A zero id fails, but a null UserId or SubscriptionLicenseId passes, since null never
        /// equals zero.
        /// </summary>
        public bool IsValid()
        {
            if (UserId == 0) return false;
            if (SubscriptionLicenseId == 0) return false;

            if (String.IsNullOrEmpty(Email)) return false;
            if (!Email.Contains("@", StringComparison.OrdinalIgnoreCase)) return false;
            if (!Email.Contains(".", StringComparison.OrdinalIgnoreCase)) return false;

            if (Email.Length < 6) return false;

            // MachineName and MachineId must both be non-empty; ProjectName and ProjectUrl are not
            // checked.
            if (String.IsNullOrEmpty(MachineName)) return false;
            if (String.IsNullOrEmpty(MachineId)) return false;

            return true;
        }
    }
}
