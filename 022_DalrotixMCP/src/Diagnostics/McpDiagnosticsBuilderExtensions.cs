using Microsoft.Extensions.DependencyInjection;

using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Diagnostics;

/// <summary>
/// Installs the shared MCP tool diagnostics filter across every registered tool.
/// </summary>
/// <remarks>
/// The filter is registered through <c>McpServerOptions.Filters.Request.CallToolFilters</c> at
/// options-build time, so every tool handler is wrapped without any per-tool edit.
/// </remarks>
public static class McpDiagnosticsBuilderExtensions
{
    /// <summary>
    /// Registers the shared diagnostics filter for both the desktop and hosted tool registrations.
    /// </summary>
    /// <param name="builder">The MCP server builder.</param>
    /// <returns>The supplied builder.</returns>
    public static IMcpServerBuilder WithMcpDiagnostics(this IMcpServerBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        builder.Services.Configure<McpServerOptions>(options =>
        {
            // When combined with WithRateLimiting, the relative order of these Configure calls
            // decides whether diagnostics sees rate-limit rejections, which arrive as
            // McpException.
            options.Filters.Request.CallToolFilters.Add(McpDiagnosticsFilter.Wrap);
        });

        return builder;
    }
}
