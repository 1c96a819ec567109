/*
 * Registers DesktopApiClient as the typed HTTP client behind IDesktopApiClient, with the standard
 * resilience handler attached, in three overloads. They differ only in how the client is set up:
 * from a base URL, or from a caller delegate with or without custom resilience options. Each
 * returns the same collection so calls chain.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Dalrotix.Licensing.Desktop.Api.Client.Abstractions;

namespace Dalrotix.Licensing.Desktop.Api.Client.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDesktopApiClient(this IServiceCollection services, string baseUrl)
    {
        // A blank URL fails here, when services are registered, instead of later when the client
        // is first created.
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        services
            .AddHttpClient<IDesktopApiClient, DesktopApiClient>(client =>
            {
                client.BaseAddress = new Uri(baseUrl);
                client.DefaultRequestHeaders.Add("Accept", "application/json");
            })
            .AddStandardResilienceHandler();
        return services;
    }

    public static IServiceCollection AddDesktopApiClient(this IServiceCollection services, Action<HttpClient> configureClient)
    {
        ArgumentNullException.ThrowIfNull(configureClient);
        services
            .AddHttpClient<IDesktopApiClient, DesktopApiClient>(configureClient)
            .AddStandardResilienceHandler();
        return services;
    }

    public static IServiceCollection AddDesktopApiClient(
        this IServiceCollection services,
        Action<HttpClient> configureClient,
        Action<HttpStandardResilienceOptions> configureResilience)
    {
        ArgumentNullException.ThrowIfNull(configureClient);
        ArgumentNullException.ThrowIfNull(configureResilience);
        services
            .AddHttpClient<IDesktopApiClient, DesktopApiClient>(configureClient)
            .AddStandardResilienceHandler(configureResilience);
        return services;
    }
}
