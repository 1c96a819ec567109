namespace Dalrotix.License.Abstractions.Licenses
{
    /// <summary>
    /// Base for the check requests; Urls counts downloaded URLs.
    /// </summary>
    public class LicensedReportRequest
    {
        public int UserId { get; set; }

        public int SubscriptionLicenseId { get; set; }

        /// <summary>
        /// Now obsolete
        /// </summary>
        public long WebsiteAuditLogId { get; set; }

        /// <summary>
        /// Still used, but for tracking how many URLs have been downloaded
        /// </summary>
        public int Urls { get; set; }

        public long ImportId { get; set; }

        public string? Status { get; set; }

        public string? HintStatistics { get; set; }

        /// <summary>
        /// Static and always true, so it validates nothing about an instance.
        /// </summary>
        public static bool IsValid()
        {
            return true;
        }
    }
}
