using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

using Dalrotix.WebsiteAuditor.Abstractions.Security;

namespace Dalrotix.MCP.Extensions;

/// <summary>
/// Builder extensions that confine Dalrotix.MCP HTTP endpoints to the configured MCP listener.
/// </summary>
public static class McpEndpointScopingExtensions
{
    /// <summary>
    /// Requires that an endpoint is reached through the configured MCP server port. Requests on any
    /// other listener receive a 404.
    /// </summary>
    /// <typeparam name="TBuilder">The endpoint convention builder type.</typeparam>
    /// <param name="builder">The endpoint convention builder.</param>
    /// <returns>The supplied endpoint convention builder.</returns>
    public static TBuilder RequireMcpPort<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder
    {
        ArgumentNullException.ThrowIfNull(builder);

        // The filter type is activated per endpoint by ASP.NET Core. Its behaviour depends on
        // McpPortAccessor being registered at request time.
        builder.AddEndpointFilter<TBuilder, McpPortEndpointFilter>();

        return builder;
    }
}
