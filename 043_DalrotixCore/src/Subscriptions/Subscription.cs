/*
 * Plain data holder pairing a subscription identifier with its SubscriptionLevel.
 */
namespace Dalrotix.Core.Subscriptions
{
    internal class Subscription
    {
        public int Id { get; set; }
        public SubscriptionLevel Level { get; set; }
    }
}
