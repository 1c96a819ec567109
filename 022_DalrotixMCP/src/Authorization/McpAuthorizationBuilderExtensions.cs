/*
 * Adds an extension that registers the scope-checking tool-call filter on the MCP server options.
 */
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrotix.MCP.Authorization;

public static class McpAuthorizationBuilderExtensions
{
    public static IMcpServerBuilder WithMcpAuthorization(this IMcpServerBuilder builder, bool allowUnauthenticated = false)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // The filter is added when McpServerOptions is configured, wrapping each tool-call
        // handler.
        builder.Services.Configure<McpServerOptions>(options =>
        {
            options.Filters.Request.CallToolFilters.Add(next =>
                Authorization.McpAuthFilter.Wrap(next, allowUnauthenticated));
        });

        return builder;
    }
}
