using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth;

/// <summary>Service registration for the SQLite-backed cross-cutting services the
/// pipeline consumes: the auth-event audit log (scoped, through
/// `SqliteAuthEventSink`) and the billing-period monthly quota counter (a scoped
/// <see cref="SqliteTierQuotaService"/> that the authorization filter consults per
/// request), plus the no-op quota service for editions without quotas.</summary>
public static class AuthAuditServiceCollectionExtensions
{
    /// <summary>Adds the auth-event audit log sink. The `DataDir` must already be
    /// present on the container from `AddDalrotixPlatform()`. Every
    /// authentication outcome flows through <see cref="IAuthEventSink"/> so the
    /// audit trail is consistent without each component writing its own audit
    /// logic.</summary>
    public static IServiceCollection AddDalrotixAuthAudit(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAdd keeps an earlier TimeProvider, so calling both registration methods adds no
        // duplicate.
        services.TryAddSingleton(TimeProvider.System);
        // Scoped, so each request gets its own sink instance.
        services.AddScoped<IAuthEventSink, SqliteAuthEventSink>();
        return services;
    }

    /// <summary>Adds the Cloud billing-period quota counter and its cleanup service, driven by
    /// the shipped monthly limits. Cloud registers this instead of <see cref="AddDalrotixNullTierQuota"/>.</summary>
    public static IServiceCollection AddDalrotixCloudTierQuota(
        this IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        // Limits bind from the "ApiAuth:MonthlyQuotas" section; a missing section leaves
        // MonthlyQuotas at its defaults instead of failing at startup.
        services.Configure<MonthlyQuotas>(configuration.GetSection("ApiAuth:MonthlyQuotas"));
        // Scoped because the authorization filter calls it once per request.
        services.AddScoped<ITierQuotaService, SqliteTierQuotaService>();
        services.AddScoped<IUserCredentialCleanupService, UserCredentialCleanupService>();
        return services;
    }

    /// <summary>Registers the quota no-op for everything except Cloud: every quota bucket is
    /// unlimited and no quota state is read or written. Reporting and Desktop take this.</summary>
    public static IServiceCollection AddDalrotixNullTierQuota(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Singleton because it reads and writes no quota state.
        services.AddSingleton<ITierQuotaService, NullTierQuotaService>();
        return services;
    }
}
