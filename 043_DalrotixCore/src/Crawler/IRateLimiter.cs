/*
 * Has one method, WaitToProceed, for callers to invoke before a throttled step.
 */
namespace Dalrotix.Core.Crawler
{
    internal interface IRateLimiter
    {
        void WaitToProceed();
    }
}
