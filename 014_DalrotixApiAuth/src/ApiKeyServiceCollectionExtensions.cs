using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth;

/// <summary>Wires the key authenticator and the management service against the
/// single data-access account, with secret generation and hashing, and the Data
/// Protection services that at-rest secrets use (the ASP.NET Core Data Protection
/// API, never application-level crypto).</summary>
public static class ApiKeyServiceCollectionExtensions
{
    /// <summary>Adds the SQLite API key store, secret hasher, and management
    /// service, keyed against the single data-access account. The `DataDir` must
    /// already be present on the container from `AddDalrotixPlatform()`. The
    /// management service is scoped (not singleton) because
    /// <see cref="IManagementSubjectProvider"/> is scoped, so the acting account is
    /// resolved per request rather than captured once at startup.</summary>
    public static IServiceCollection AddDalrotixApiKeys(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Data Protection: the purpose-built encryption API for at-rest secrets
        // (an API key secret).
        services.AddDataProtection();
        // TryAdd keeps any TimeProvider registered earlier, such as a test clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<OpaqueSecretHasher>();
        services.AddSingleton<SqliteApiKeyStore>();
        // Forwards to the same singleton, so both service types share one store instance rather
        // than two.
        services.AddSingleton<IApiKeyProvider>(sp => sp.GetRequiredService<SqliteApiKeyStore>());
        // Management is scoped because it resolves the acting account from the
        // per-request management principal (the API manages keys where the caller
        // authenticates, never a boot-time account).
        services.AddScoped<IManagementSubjectProvider, LicenseManagementSubjectProvider>();
        // Must stay scoped: it depends on a scoped subject provider, and a singleton would capture
        // one request's account for every later call.
        services.AddScoped<IApiKeyManagementService, ApiKeyManagementService>();
        return services;
    }
}
