namespace Dalrotix.License.Abstractions.Configuration
{
    /// <summary>
    /// Licence state saved locally between runs.
    /// </summary>
    public interface ILicenseSettings
    {
        /// <summary>
        /// Local record id, separate from the server-side UserId.
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// The id of the user, on the Dalrotix server.
        /// </summary>
        int? UserId { get; set; }

        string FirstName { get; set; }

        string LastName { get; set; }

        /// <summary>
        /// The id of the current user and machine license, on the Dalrotix server.
        /// </summary>
        int? SubscriptionLicenseId { get; set; }

        LicenseType LicenseType { get; set; }

        string LicenseOwnerEmail { get; set; }

        /// <summary>
        /// Together with the failure flags and reason, this holds the result of the last licence
        /// check.
        /// </summary>
        bool LicenseChecked { get; set; }

        /// <summary>
        /// Kept apart from LicenseCheckFailed, so a connection failure is not the same as a failed
        /// check.
        /// </summary>
        bool LicenseServerConnectionFailed { get; set; }

        bool LicenseCheckFailed { get; set; }

        string LicenseCheckedFailedReason { get; set; }

        string MachineId { get; set; }

        string MachineName { get; set; }

        /// <summary>
        /// Null when no expiry date is stored.
        /// </summary>
        DateTime? LicenseExpiryDate { get; set; }

        Mode Mode { get ; set; }
    }
}
