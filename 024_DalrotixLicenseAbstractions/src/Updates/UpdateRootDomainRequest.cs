/*
 * Asks to set a root domain for a user's license on one machine.
 */
using System;

namespace Dalrotix.License.Abstractions.Updates
{
    public class UpdateRootDomainRequest
    {
        public int UserId { get; set; }

        public int SubscriptionLicenseId { get; set; }

        public string? RootDomain { get; set; }

        public string? MachineId { get; set; }

        /// <summary>
        /// SubscriptionLicenseId is not checked, so zero passes when the other three values are
        /// set.
        /// </summary>
        public bool IsValid()
        {
            if (UserId == 0) return false;
            if (String.IsNullOrEmpty(RootDomain)) return false;
            if (String.IsNullOrEmpty(MachineId)) return false;

            return true;
        }
    }
}
