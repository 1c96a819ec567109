/*
 * The three circuit-breaker states, with Closed as the zero default.
 */
namespace Dalrotix.Core.Crawler.Scheduling
{
	public enum CircuitBreakerState
	{
		Closed = 0,
		Open = 1,
		HalfOpen = 2
	}
}
