using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Wires the API rate limiter into DI behind an owner-provided identity resolver.
/// </summary>
public static class RateLimitingServiceCollectionExtensions
{
    /// <summary>
    /// Registers the instance identity, limits, and guard with <typeparamref name="TResolver"/> as its identity resolver.
    /// </summary>
    public static IServiceCollection AddDalrotixRateLimiting<TResolver>(this IServiceCollection services, TieredRateLimiterConfig config)
        where TResolver : class, IRateLimitIdentityResolver
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(config);

        // TryAdd keeps a TimeProvider or instance identity the host registered earlier, so tests
        // can supply a fake clock before calling this.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IRateLimitInstanceIdentity, ProcessRateLimitInstanceIdentity>();
        // Plain AddSingleton appends, so calling this twice registers a second guard and resolver;
        // resolving the single service returns the last one added.
        services.AddSingleton(config);
        services.AddSingleton<IRateLimitGuard, PartitionedRateLimitGuard>();
        services.AddSingleton<IRateLimitIdentityResolver, TResolver>();

        return services;
    }
}
