namespace Dalrotix.License.Abstractions.Subscription
{
    /// <summary>
    /// The failed payment behind a recently expired licence, as the licence service reports it.
    /// </summary>
    public class SubscriptionPaymentFailure
    {
        public DateTime? FailedDate { get; set; }
        public string? Reason { get; set; }
    }
}
