using Microsoft.Extensions.DependencyInjection;

using OpenTelemetry.Trace;

using Dalrotix.MCP.Diagnostics;

namespace Dalrotix.MCP.Extensions;

/// <summary>
/// Registers service collection extensions for shared MCP server components.
/// </summary>
public static class SharedMcpServiceCollectionExtensions
{
    /// <summary>
    /// Registers services shared across MCP server implementations.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The supplied service collection.</returns>
    public static IServiceCollection AddDalrotixMcpShared(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Activities from McpTelemetry are recorded only when their source is added here. Without
        // it, StartActivity returns null and every span tag is silently dropped.
        services.AddOpenTelemetry()
            .WithTracing(tracing => tracing.AddSource(McpTelemetry.SourceName));

        return services;
    }
}
