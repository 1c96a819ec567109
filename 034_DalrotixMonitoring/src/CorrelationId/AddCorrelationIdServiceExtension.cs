/*
 * Registers the correlation-ID services in three steps: the HTTP context accessor, a keyed
 * singleton delegate that reads the current request's canonical ID, and a scoped
 * ICorrelationIdProvider.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dalrotix.Monitoring.CorrelationId;

public static class AddCorrelationIdServiceExtension
{
    public static IServiceCollection AddCorrelationIdService(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        // Resolves the canonical request ID of the current HTTP request, or null outside one.
        services.TryAddKeyedSingleton<Func<string?>>("Dalrotix.CanonicalRequestIdResolver",
            (provider, _) =>
            {
                var accessor = provider.GetRequiredService<IHttpContextAccessor>();
                // The delegate reads HttpContext on every call rather than once, so one singleton
                // works for every request. Resolve caches the ID in the request's Items, so
                // repeated calls return the same value.
                return () =>
                {
                    var context = accessor.HttpContext;
                    return context == null
                        ? null
                        : RequestCorrelationContext.Resolve(context).RequestId;
                };
            });
        // Scoped, so each scope gets its own provider and its own explicitly set ID.
        return services.AddScoped<ICorrelationIdProvider, CorrelationIdProvider>();
    }
}
