namespace Dalrotix.Api.Abstractions.Security.RateLimiting;

/// <summary>
/// The transport a request arrived on; API requests match endpoint rules, MCP requests tool rules.
/// </summary>
public enum RateLimitTransport
{
	Api,
	Mcp
}
