using System;

namespace Dalrotix.License.Abstractions.Subscription
{
    /// <summary>
    /// Licence record shared between server and desktop; owner and assigned user may differ.
    /// </summary>
    public class SubscriptionLicense
    {
        public int Id { get; set; }

        public int? SubscriptionId { get; set; }
        public int OwnerUserId { get; set; }
        public string? OwnerEmail { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public int? AssignedUserId { get; set; }
        public string? AssignedEmail { get; set; }
        public string? MachineId { get; set; }
        public string? MachineName { get; set; }

        public string? EventName { get; set; }
        public LicenseType Type { get; set; }
        public LicenseStatus Status { get; set; }

        public string? IpAddress { get; set; }

        public bool Cancelled { get; set; }

        /// <summary>
        /// Indicates that this license has expired from the Dalrotix API's perspective.
        ///
        /// THIS STATE IS NO LONGER UPDATED AUTOMATICALLY!
        /// </summary>
        public bool Expired { get; set; }

        /// <summary>
        /// DaysToExpire and HasExpired below both compare against DateTime.Today, the local date at
        /// midnight.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Denotes when this license expired. Applies to both Trial and Subscription licenses.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }

        public DateTime? ActivatedDate { get; set; }
        public DateTime? RevokedDate { get; set; }
        public DateTime? DeactivatedDate { get; set; }

        public bool PastDue { get; set; }

        /// <summary>
        /// If this is set to TRUE then this Subscription License is awaiting a <see cref="StripePass"/>
        /// to be created.
        /// </summary>
        public bool GiftPassWaiting { get; set; }

        /// <summary>
        /// Calculates how many days until this license Expires, or how long it has been expired for
        /// </summary>
        public double DaysToExpire
        {
            get
            {
                // No expiry date gives 0, the same as expiring today.
                if (ExpiryDate == null) return 0;
                // Negative once past expiry, e.g. an expiry two days ago gives -2.
                return (ExpiryDate.Value - DateTime.Today).TotalDays;
            }
        }

        /// <summary>
        /// Similar to <see cref="Expired"/> this calculates whether a license has expired.
        /// Unlike the other property this is based on <c>License.ExpiryDate</c> and not affected by
        /// <c>Licenses.CloudProductId IS NULL</c>.
        /// </summary>
        public bool HasExpired
        {
            get
            {
                // Expires on the expiry day itself, since equality counts as expired; no expiry
                // date never expires.
                if (ExpiryDate.HasValue)
                {
                    return DateTime.Today >= ExpiryDate.Value;
                }

                return false;
            }
        }

        public bool? Activated { get; set; }
        public bool CloudSetupCustomerEmailSent { get; set; }
    }
}
