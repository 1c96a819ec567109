/*
 * Registers the whole OAuth setup in one call: OpenIddict core with custom entities and stores,
 * the authorization server, token validation, startup seeders, consent services and persistent
 * keys. The resource URI is resolved first and shared as a singleton, so the seeders, the server
 * and validation all use the same value. Hosted services seed scopes and then clients, and key
 * configuration runs when the server options are first built.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using OpenIddict.Validation.AspNetCore;
using Serilog;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Auth.Consent;

namespace Dalrotix.Api.Auth.OpenIddict;

public static class OAuthServiceCollectionExtensions
{
    public static IServiceCollection AddDalrotixOAuth(
        this IServiceCollection services,
        IConfiguration configuration,
        bool requireHttps = true,
        string? issuer = null,
        bool denyDynamicClientRegistrationClients = false,
        bool enableFirstUseConsent = false,
        string? mcpResource = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // A null, empty or whitespace mcpResource falls back to the default audience.
        var resourceOptions = new OAuthResourceOptions
        {
            McpResource = string.IsNullOrWhiteSpace(mcpResource) ? "https://mcp.example/mcp" : mcpResource
        };
        services.AddSingleton(resourceOptions);
        services.Configure<OAuthClientsOptions>(configuration.GetSection(OAuthClientsOptions.SectionName));

        services.AddOpenIddict()
            .AddCore(options =>
            {
                // The custom entity types replace OpenIddict's defaults and each store is swapped
                // in as a scoped service; the same store types are also added as scoped services
                // further down.
                options.SetDefaultApplicationEntity<OAuthApplicationEntity>()
                    .SetDefaultAuthorizationEntity<OAuthAuthorizationEntity>()
                    .SetDefaultScopeEntity<OAuthScopeEntity>()
                    .SetDefaultTokenEntity<OAuthTokenEntity>();

                options.ReplaceApplicationStore<OAuthApplicationEntity, SqliteOAuthApplicationStore>(ServiceLifetime.Scoped)
                    .ReplaceAuthorizationStore<OAuthAuthorizationEntity, SqliteOAuthAuthorizationStore>(ServiceLifetime.Scoped)
                    .ReplaceScopeStore<OAuthScopeEntity, SqliteOAuthScopeStore>(ServiceLifetime.Scoped)
                    .ReplaceTokenStore<OAuthTokenEntity, SqliteOAuthTokenStore>(ServiceLifetime.Scoped);
            })
            .AddServer(options =>
            {
                options.SetTokenEndpointUris("oauth/token");
                options.SetAuthorizationEndpointUris("oauth/authorize");
                options.SetDeviceAuthorizationEndpointUris("oauth/device");
                options.SetEndUserVerificationEndpointUris("oauth/verify");
                options.SetRevocationEndpointUris("oauth/revoke");
                // Without an issuer argument no issuer is set here and OpenIddict's default
                // applies.
                if (!string.IsNullOrWhiteSpace(issuer))
                {
                    options.SetIssuer(new Uri(issuer, UriKind.Absolute));
                }
                options.AllowClientCredentialsFlow();
                // PKCE is required on the authorization-code flow for every client, not only
                // public ones.
                options.AllowAuthorizationCodeFlow().RequireProofKeyForCodeExchange();
                options.AllowRefreshTokenFlow();
                options.AllowDeviceAuthorizationFlow();
                options.RegisterScopes("projects:read", "audits:read", "audit-data:read", "schedules:read", "docs:read");
                options.RegisterResources(resourceOptions.McpResource);
                // Issued access tokens are signed but left unencrypted.
                options.DisableAccessTokenEncryption();
                // Adds TokenRequestHandler to the server pipeline through its descriptor.
                options.AddEventHandler(TokenRequestHandler.Descriptor);

                // Passthrough hands authorization and end-user verification requests to
                // application endpoints after OpenIddict has validated them.
                var aspNetCoreBuilder = options.UseAspNetCore().EnableAuthorizationEndpointPassthrough().EnableEndUserVerificationEndpointPassthrough();
                // Passing requireHttps as false lets the server accept plain HTTP requests.
                if (!requireHttps)
                {
                    aspNetCoreBuilder.DisableTransportSecurityRequirement();
                }
            })
            .AddValidation(options =>
            {
                // Validation takes configuration and keys from the local server instead of
                // fetching discovery metadata, and accepts only tokens whose audience is the
                // resource.
                options.UseLocalServer();
                options.UseAspNetCore();
                options.AddAudiences(resourceOptions.McpResource);
            });

        services.AddScoped<IDynamicClientPruner, SqliteDynamicClientPruner>();
        services.AddScoped<SqliteOAuthApplicationStore>();
        services.AddScoped<SqliteOAuthAuthorizationStore>();
        services.AddScoped<SqliteOAuthScopeStore>();
        services.AddScoped<SqliteOAuthTokenStore>();
        // Hosted services start in registration order, so scopes are seeded before clients.
        services.AddSingleton<IHostedService, OAuthScopeSeeder>();
        services.AddSingleton<IHostedService, OAuthClientSeeder>();
        // TryAdd keeps any TimeProvider registered earlier, such as a test clock.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton(new ConsentGateOptions
        {
            DenyDynamicClientRegistrationClients = denyDynamicClientRegistrationClients,
            EnableFirstUseConsent = enableFirstUseConsent,
        });
        services.AddSingleton<PendingConsentStore>();
        // Key loading is tied to options construction, so the database is touched when server
        // options are first requested, not at registration time.
        services.AddSingleton<IConfigureOptions<OpenIddictServerOptions>, OAuthPersistentKeyConfiguration>();
        // Sign-in calls on the JWT bearer scheme are forwarded to the OpenIddict server scheme.
        services.Configure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme, options =>
        {
            options.ForwardSignIn = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme;
        });

        return services;
    }
}
