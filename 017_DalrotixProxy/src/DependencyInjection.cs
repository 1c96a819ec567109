/*
 * Registers a single shared IProxyServer in the service container, built as a ProxyServer with the
 * container's Serilog ILogger.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Dalrotix.Proxy;

public static class DependencyInjection
{
    public static IServiceCollection AddProxyServer(this IServiceCollection services)
    {
        services.AddSingleton<IProxyServer>(sp =>
            new ProxyServer(sp.GetRequiredService<ILogger>()));

        return services;
    }
}
