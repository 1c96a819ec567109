/*
 * Bundles a user-machine status, a list of licenses, a separate single license, an expiry date and
 * two URLs. Licenses starts as an empty list, while the other reference properties start null.
 */
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.WebsiteAudit;
using System;
using System.Collections.Generic;

namespace Dalrotix.License.Abstractions
{
    public class UserMachineLicenseData
    {
        public UserMachineStatus UserMachineStatus { get; set; }

        public List<SubscriptionLicense> Licenses { get; set; } = new List<SubscriptionLicense>();

        public string WistaVideoUrl { get; set; }

        public DateTime ExpiryDate { get; set; }

        public SubscriptionLicense License { get; set; }

        public string UpdateUrl { get; set; }
    }
}
