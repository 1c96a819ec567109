/*
 * Contract exposing one parameterless void method, WaitToProceed, for implementers to supply.
 */
namespace Dalrotix.Core.Crawler.Scheduling;

public interface IRateLimiter
{
    void WaitToProceed();
}
