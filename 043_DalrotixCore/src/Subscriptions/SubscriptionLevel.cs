/*
 * Lists subscription tiers; Trial is zero and therefore the default.
 */
namespace Dalrotix.Core.Subscriptions
{
    public enum SubscriptionLevel
    {
        Trial,
        Solo,
        Pro,
        Agency
    }
}
