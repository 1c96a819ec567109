using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Core.RateLimiting;

namespace Dalrotix.Api.Endpoints.RateLimiting;

/// <summary>
/// Service-collection extensions registering the cloud edition's API calling-layer rate limiting.
/// </summary>
public static class RateLimitingServiceCollectionExtensions
{
    /// <summary>
    /// Adds the cloud edition's API calling-layer rate limiting with the cloud cap
    /// configuration and the cloud identity resolver.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddDalrotixApiRateLimiting(this IServiceCollection services)
    {
        // A null collection throws here rather than deep inside the shared registration.
        ArgumentNullException.ThrowIfNull(services);

        // The cloud cap configuration and the stub identity resolver are wired together; swapping
        // the resolver type changes how every caller's principal is found.
        return services.AddDalrotixRateLimiting<CloudStubRateLimitIdentityResolver>(
            ApiRateLimitConfigFactory.CreateCloudApiConfig());
    }
}
