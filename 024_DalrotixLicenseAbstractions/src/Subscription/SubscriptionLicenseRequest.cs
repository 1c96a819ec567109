namespace Dalrotix.License.Abstractions.Subscription
{
    /// <summary>
    /// Despite its name the single id here holds the subscription id.
    /// </summary>
    public class SubscriptionLicenseRequest
    {
        /// <summary>
        /// This is actually the Subscription ID
        /// </summary>
        public int SubscriptionLicenseId { get; set; }
    }
}
