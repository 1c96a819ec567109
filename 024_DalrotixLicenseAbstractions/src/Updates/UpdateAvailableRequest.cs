/*
 * Sends the user, the license, the current version string and whether the caller is a server.
 */
using System;

namespace Dalrotix.License.Abstractions.Updates
{
    public class UpdateAvailableRequest
    {
        public int UserId { get; set; }

        public int SubscriptionLicenseId { get; set; }

        public string? Version { get; set; }

        public bool IsServer { get; set; }
    }
}
