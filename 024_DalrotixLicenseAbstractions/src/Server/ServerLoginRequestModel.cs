/*
 * Holds server login credentials with the subscription license and the machine they apply to.
 */
using System;

namespace Dalrotix.License.Abstractions.Server
{
    public class ServerLoginRequestModel
    {
        public string? Email { get; set; }
        public string? Password { get; set; }

        public int SubscriptionLicenseId { get; set; }
        public string? MachineId { get; set; }
        public string? MachineName { get; set; }

        /// <summary>
        /// Every string must be non-empty and SubscriptionLicenseId non-zero, and the first failing
        /// check returns false.
        /// </summary>
        public bool IsValid()
        {
            if (String.IsNullOrEmpty(Email)) return false;
            if (String.IsNullOrEmpty(Password)) return false;
            if (SubscriptionLicenseId == 0) return false;
            if (String.IsNullOrEmpty(MachineName)) return false;
            if (String.IsNullOrEmpty(MachineId)) return false;

            return true;
        }
    }
}
