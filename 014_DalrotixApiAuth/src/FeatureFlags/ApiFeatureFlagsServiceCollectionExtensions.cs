using System;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.FeatureFlags.Client;

namespace Dalrotix.Api.Auth.FeatureFlags;

/// <summary>
/// Wires OpenFeature feature flags for the API server host, with <see cref="AuthContextFlagContextProvider"/> supplying the
/// evaluation context.
/// </summary>
public static class ApiFeatureFlagsServiceCollectionExtensions
{
    /// <summary>
    /// Registers IHttpContextAccessor and the feature-flag context accessor. <c>AddHttpContextAccessor()</c> runs first so the
    /// context provider can resolve it.
    /// </summary>
    public static IServiceCollection AddApiFeatureFlags(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Registered before the flag accessor so the context provider can resolve
        // IHttpContextAccessor.
        services.AddHttpContextAccessor();
        // Flags are evaluated under the "product" name, with context taken per request from the
        // signed-in account and tenant.
        services.AddFeatureFlagsAccessor("product", b => b.WithContextProvider<AuthContextFlagContextProvider>());
        return services;
    }
}
