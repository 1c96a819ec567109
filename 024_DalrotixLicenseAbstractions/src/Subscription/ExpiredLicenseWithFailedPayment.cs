/*
 * Pairs a license id and a subscription id with the license object and its payment failure, both
 * optional.
 */
namespace Dalrotix.License.Abstractions.Subscription
{
    public class ExpiredLicenseWithFailedPayment
    {
        public int LicenseId { get; set; }

        public int SubscriptionId { get; set; }

        public SubscriptionLicense? License { get; set; }

        public SubscriptionPaymentFailure? PaymentFailure { get; set; }
    }
}
