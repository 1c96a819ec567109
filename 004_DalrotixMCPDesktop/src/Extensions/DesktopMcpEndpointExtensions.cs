using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Dalrotix.MCP.Desktop.Extensions;

/// <summary>
/// Extension methods for <see cref="IEndpointRouteBuilder"/> to map the desktop MCP server's
/// MCP endpoint.
/// </summary>
public static class DesktopMcpEndpointExtensions
{
    /// <summary>
    /// Maps the desktop MCP server's endpoint at <c>/mcp</c>, reachable only on hosts ending
    /// in <paramref name="relayHostSuffix"/>.
    /// </summary>
    /// <param name="endpoints">The endpoint route builder to add the endpoint to.</param>
    /// <param name="relayHostSuffix">The host suffix to restrict this endpoint to; must start
    /// with a dot and contain no whitespace.</param>
    /// <returns>The same endpoint route builder, with the MCP endpoint added.</returns>
    public static IEndpointRouteBuilder MapDalrotixMcpDesktop(
        this IEndpointRouteBuilder endpoints,
        string relayHostSuffix = ".mcp.dalrotix.com")
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentException.ThrowIfNullOrWhiteSpace(relayHostSuffix);

        // Without the leading dot, "*mcp.dalrotix.com" would also match hosts such as
        // "evilmcp.dalrotix.com".
        if (!relayHostSuffix.StartsWith('.'))
        {
            throw new ArgumentException(
                $"Relay host suffix must start with a leading dot (e.g. \".mcp.dalrotix.com\"), got \"{relayHostSuffix}\".",
                nameof(relayHostSuffix));
        }

        // Whitespace would produce a host pattern that no real host could match, silently making
        // the endpoint unreachable.
        if (relayHostSuffix.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException(
                $"Relay host suffix must not contain whitespace, got \"{relayHostSuffix}\".",
                nameof(relayHostSuffix));
        }

        // The wildcard admits any subdomain depth under the suffix, for example
        // "<32-hex-id>.mcp.dalrotix.com", while requests on other hosts such as localhost do not
        // reach /mcp.
        endpoints
            .MapMcp("/mcp")
            .RequireHost($"*{relayHostSuffix}");

        return endpoints;
    }
}
