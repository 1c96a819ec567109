/*
 * Turns each configured OAuth client into an OpenIddict application at host start, creating it or
 * overwriting the stored one. StartAsync opens a service scope, because the application manager is
 * resolved per scope while this service is registered as a singleton, then walks the configured
 * clients in order. CreateDescriptor builds every descriptor from the same template: token and
 * authorization endpoints, the authorization-code, refresh-token and client-credentials grants,
 * the code response type, a permission per known scope and one for the resource. Whether a secret
 * is set decides between confidential and public and whether PKCE is demanded.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth.OpenIddict;

public sealed class OAuthClientSeeder : IHostedService
{
    private readonly OAuthResourceOptions _resourceOptions;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly OAuthClientsOptions _options;

    public OAuthClientSeeder(IServiceScopeFactory scopeFactory, IOptions<OAuthClientsOptions> options, OAuthResourceOptions resourceOptions)
    {
        _resourceOptions = resourceOptions ?? throw new ArgumentNullException(nameof(resourceOptions));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _options = (options ?? throw new ArgumentNullException(nameof(options))).Value;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();
        foreach (var client in _options.Clients)
        {
            // Entries without a client id are skipped instead of failing startup, since the id is
            // the upsert key.
            if (string.IsNullOrWhiteSpace(client.ClientId))
            {
                continue;
            }

            // UpsertAsync overwrites an existing client with the same id, so configuration changes
            // reach the store on each restart.
            await manager.UpsertAsync(client.ClientId, CreateDescriptor(client), cancellationToken).ConfigureAwait(false);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private OpenIddictApplicationDescriptor CreateDescriptor(OAuthClientOptions client)
    {
        // A null, empty or whitespace secret stores null and makes the client public; any other
        // value makes it confidential with that secret.
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = client.ClientId,
            ClientSecret = string.IsNullOrWhiteSpace(client.ClientSecret) ? null : client.ClientSecret,
            ClientType = string.IsNullOrWhiteSpace(client.ClientSecret) ? OpenIddictConstants.ClientTypes.Public : OpenIddictConstants.ClientTypes.Confidential,
            Permissions =
            {
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.Endpoints.Authorization,
                OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
                OpenIddictConstants.Permissions.GrantTypes.RefreshToken,
                OpenIddictConstants.Permissions.GrantTypes.ClientCredentials,
                OpenIddictConstants.Permissions.ResponseTypes.Code,
            },
        };

        // Public clients are additionally required to use PKCE on their authorization-code
        // requests.
        if (string.IsNullOrWhiteSpace(client.ClientSecret))
        {
            descriptor.Requirements.Add(OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange);
        }

        foreach (var redirectUri in client.RedirectUris)
        {
            // Each entry must be an absolute URI; a relative or malformed string throws here and
            // ends seeding with that exception.
            descriptor.RedirectUris.Add(new Uri(redirectUri));
        }

        foreach (var scope in AuthScopes.All)
        {
            descriptor.Permissions.Add(OpenIddictConstants.Permissions.Prefixes.Scope + scope);
        }

        // Adds a permission for the configured resource, written with the rsrc: prefix.
        descriptor.Permissions.Add("rsrc:" + _resourceOptions.McpResource);

        return descriptor;
    }
}
