/*
 * Makes sure each read scope exists in the OpenIddict scope store at host start and points at
 * exactly the configured resource. For every name it looks the scope up: a missing scope is
 * created, and an existing one is rewritten from a fresh descriptor only when its resource list
 * differs, so unchanged scopes cause no write.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenIddict.Abstractions;

namespace Dalrotix.Api.Auth.OpenIddict;

public sealed class OAuthScopeSeeder : IHostedService
{
    /// <summary>
    /// Must stay in step with the scopes registered on the server in AddDalrotixOAuth.
    /// </summary>
    private static readonly string[] ReadScopes =
    {
        "projects:read",
        "audits:read",
        "audit-data:read",
        "schedules:read",
        "docs:read"
    };

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly OAuthResourceOptions _resourceOptions;

    public OAuthScopeSeeder(IServiceScopeFactory scopeFactory, OAuthResourceOptions resourceOptions)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _resourceOptions = resourceOptions ?? throw new ArgumentNullException(nameof(resourceOptions));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The scope manager is resolved from a new scope, because this hosted service is
        // registered as a singleton.
        using var scope = _scopeFactory.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictScopeManager>();

        foreach (var scopeName in ReadScopes)
        {
            var descriptor = new OpenIddictScopeDescriptor
            {
                Name = scopeName,
                Resources = { _resourceOptions.McpResource }
            };

            var existing = await manager.FindByNameAsync(scopeName, cancellationToken).ConfigureAwait(false);
            if (existing is null)
            {
                await manager.CreateAsync(descriptor, cancellationToken).ConfigureAwait(false);
                continue;
            }

            var resources = await manager.GetResourcesAsync(existing, cancellationToken).ConfigureAwait(false);
            // An update happens unless the stored list is exactly one entry equal to the resource
            // by ordinal comparison; for example, two stored resources, or one differing only in
            // letter case, both trigger it.
            if (resources.Length != 1 ||
                !string.Equals(resources[0], _resourceOptions.McpResource, StringComparison.Ordinal))
            {
                // Writes the descriptor over the stored scope, leaving just the name and the one
                // resource.
                await manager.UpdateAsync(existing, descriptor, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
