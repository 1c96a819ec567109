using System.Threading.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Defaults for the shared MCP instance concurrency rail. Tool and endpoint policies live on the MCP hosts.
/// </summary>
public static class McpRateLimitConfigFactory
{
	/// <summary>
	/// Maximum concurrent inflight requests on a single process (runaway-loop ceiling only).
	/// </summary>
	public const int DefaultMcpInstanceConcurrency = 4;

	/// <summary>
	/// Builds the cloud MCP config: instance concurrency only, no tool policy or quota.
	/// </summary>
	/// <returns>A configured rate-limit tier.</returns>
	public static TieredRateLimiterConfig CreateCloudMcpConfig()
	{
		// Cloud and desktop share one rail today; they have separate entry points so either can
		// diverge without changing callers.
		return CreateConcurrencyRailConfig();
	}

	/// <summary>
	/// Builds the desktop MCP config: instance concurrency only, no tool policy or quota.
	/// </summary>
	/// <returns>A configured rate-limit tier.</returns>
	public static TieredRateLimiterConfig CreateDesktopMcpConfig()
	{
		return CreateConcurrencyRailConfig();
	}

	private static TieredRateLimiterConfig CreateConcurrencyRailConfig()
	{
		return new TieredRateLimiterConfig
		{
			Default = new RateLimiterConfig
			{
				InstanceConcurrency = new(0, TimeSpan.Zero, DefaultMcpInstanceConcurrency, 0)
			}
		};
	}
}
