using System.Threading.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Cloud defaults for the api instance concurrency rail.
/// </summary>
public static class ApiRateLimitConfigFactory
{
	/// <summary>
	/// Builds a tiered config with cloud defaults for <c>api</c> transport rails.
	/// </summary>
	/// <returns>A configured rate-limit tier.</returns>
	public static TieredRateLimiterConfig CreateCloudApiConfig()
	{
		// Only instance concurrency is set, with four permits and no queue, so every other
		// dimension falls back to its unlimited default.
		return new TieredRateLimiterConfig
		{
			Default = new RateLimiterConfig
			{
				InstanceConcurrency = new(0, TimeSpan.Zero, 4, 0)
			}
		};
	}
}
