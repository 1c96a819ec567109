using Microsoft.Extensions.DependencyInjection;

using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Listing;

/// <summary>
/// Registers the shared tool discovery policy on an MCP server host. A single call wires the
/// <c>ListTools</c> filter once for the whole server.
/// </summary>
/// <remarks>
/// The filter is added to <see cref="McpServerOptions"/> via <c>Configure</c>; the materialised server
/// applies the finished filter pipeline to its <c>ListTools</c> handler, so the caching metadata and
/// deterministic ordering come from this one place regardless of how the developer chains
/// <c>WithTools</c>.
/// </remarks>
public static class McpToolsListBuilderExtensions
{
    /// <summary>
    /// Installs the tool discovery policy on the server. Tools are returned alphabetically by name with
    /// a stable caching window applied after the inner handler runs.
    /// </summary>
    /// <param name="builder">The MCP server builder.</param>
    /// <param name="cacheTimeToLive">The shared-cache window assigned to the tool list. Use
    /// <see cref="McpToolsListFilter.CloudCacheTimeToLive"/> or
    /// <see cref="McpToolsListFilter.DesktopCacheTimeToLive"/> from the launcher composition root.</param>
    /// <returns>The same <paramref name="builder"/> for chaining.</returns>
    public static IMcpServerBuilder WithToolsListPolicy(
        this IMcpServerBuilder builder,
        TimeSpan cacheTimeToLive)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // The TTL is captured in the closure at registration time, so every list response from
        // this server carries the same window.
        builder.Services.Configure<McpServerOptions>(options =>
            options.Filters.Request.ListToolsFilters.Add(
                next => McpToolsListFilter.Wrap(next, cacheTimeToLive)));

        // Calling this more than once stacks the filters. The outermost one's TTL then wins,
        // because each filter overwrites TimeToLive after its inner handler returns.
        return builder;
    }
}
