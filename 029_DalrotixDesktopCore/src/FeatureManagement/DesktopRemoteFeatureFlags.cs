using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenFeature;
using Dalrotix.Core.FeatureManagement;
using Dalrotix.FeatureFlags.Client;

namespace Dalrotix.Desktop.Core.FeatureManagement;

/// <summary>
/// The desktop's remote feature flags: a cached provider that reads flags from the desktop API,
/// installed as the application's provider before the first flag read.
/// </summary>
public static class DesktopRemoteFeatureFlags
{
    private const string ClientName = "DesktopRemoteFeatureFlags";

    public static IServiceCollection AddDesktopRemoteFeatureFlags(this IServiceCollection services, Uri baseUrl)
    {
        services.AddMemoryCache();
        services.AddHttpClient(ClientName, client => client.BaseAddress = baseUrl);
        services.AddKeyedSingleton<FeatureProvider>(ClientName, (sp, _) =>
        {
            // The client secret comes from the FeatureFlags section, as for every feature-flag client.
            var options = sp.GetRequiredService<IConfiguration>().GetSection(FeatureFlagsOptions.SectionName).Get<FeatureFlagsOptions>()
                          ?? new FeatureFlagsOptions();

            return FeatureFlagProviderStack.Build(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(ClientName),
                options,
                sp.GetRequiredService<IMemoryCache>(),
                loggerFactory: sp.GetService<ILoggerFactory>());
        });

        return services;
    }

    public static void EnableRemoteFeatureFlags(this IServiceProvider services)
        => RemoteFeatureProviderRegistration.Configure(() => services.GetRequiredKeyedService<FeatureProvider>(ClientName));
}
