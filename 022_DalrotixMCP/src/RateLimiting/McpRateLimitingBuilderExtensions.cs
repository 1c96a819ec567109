using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using ModelContextProtocol.Server;

namespace Dalrotix.MCP.RateLimiting;

/// <summary>
/// Registers the shared rate limiting pipeline on an MCP server host. A single call wires the
/// <c>CallTool</c> admission filter (<see cref="McpRateLimitFilter"/>) once for the whole server.
/// </summary>
/// <remarks>
/// <para>
/// The filter is added to <see cref="McpServerOptions"/> via <c>Configure</c>, so it wraps the tool
/// invocation handlers when the server options are built.
/// </para>
/// <para>
/// The filter resolves its guard and identity services from the per-request scope
/// (<see cref="RequestContext{TParams}.Services"/>); register an <c>IRateLimitGuard</c> before the tools
/// run. Without that registration the filter stays in its pass-through mode.
/// </para>
/// </remarks>
public static class McpRateLimitingBuilderExtensions
{
    /// <summary>
    /// Installs the rate limiting <c>CallTool</c> filter when the server options are built, so it composes
    /// over every registered tool invocation handler.
    /// </summary>
    /// <param name="builder">The MCP server builder.</param>
    /// <returns>The same <paramref name="builder"/> for chaining.</returns>
    public static IMcpServerBuilder WithRateLimiting(this IMcpServerBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // Configure runs when McpServerOptions is materialised, so the filter wraps handlers added
        // before or after this call. Calling this twice adds the filter twice, and each call is
        // then admitted twice.
        builder.Services.Configure<McpServerOptions>(
            options => options.Filters.Request.CallToolFilters.Add(McpRateLimitFilter.Wrap));

        // This returns the same instance, so the call can sit anywhere in a builder chain.
        return builder;
    }
}
