using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenIddict.Abstractions;
using Serilog;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Auth.OpenIddict;
using Dalrotix.Configuration;

namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// Binds this machine as the confidential OAuth client that the relay's loopback bearer minter
/// authenticates as (client_credentials at /oauth/token): client id = machine id, secret derived by
/// <see cref="DesktopBearerCredentials" />, read scopes only, for the MCP resource.
/// </summary>
public sealed class DesktopMcpClientRegistrar : IHostedService
{
    /// <summary>The scopes the loopback bearer asks for; the MCP tools only read.</summary>
    private static readonly string[] LoopbackScopes =
    [
        AuthScopes.AuditsRead,
        AuthScopes.ProjectsRead,
        AuthScopes.AuditDataRead,
        AuthScopes.SchedulesRead,
        AuthScopes.DocsRead,
    ];

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger _logger;

    public DesktopMcpClientRegistrar(IServiceScopeFactory scopeFactory, ILogger logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<DesktopMcpClientRegistrar>();
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetService<SettingsHelper>()?.Settings;
        var manager = scope.ServiceProvider.GetService<IOpenIddictApplicationManager>();

        // Without the OAuth server there is no token endpoint to bind to.
        if (manager is null)
        {
            _logger.Warning("MCP machine client not registered; the OAuth server is not configured");
            return;
        }

        if (string.IsNullOrWhiteSpace(settings?.MachineId) || string.IsNullOrWhiteSpace(settings.McpBearerKey))
        {
            _logger.Warning(
                "MCP machine client not registered; {MissingCredentials} not set on the settings record",
                DesktopBearerCredentials.DescribeMissing(settings?.MachineId, settings?.McpBearerKey));
            return;
        }

        var resource = scope.ServiceProvider.GetService<OAuthResourceOptions>()?.McpResource ?? new OAuthResourceOptions().McpResource;
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = settings.MachineId,
            ClientSecret = DesktopBearerCredentials.DeriveSecret(settings.MachineId, settings.McpBearerKey),
            ClientType = OpenIddictConstants.ClientTypes.Confidential,
            DisplayName = "Dalrotix Desktop",
            Permissions =
            {
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.GrantTypes.ClientCredentials,
                "rsrc:" + resource,
            },
        };

        foreach (var scopeName in LoopbackScopes)
        {
            descriptor.Permissions.Add(OpenIddictConstants.Permissions.Prefixes.Scope + scopeName);
        }

        // Upsert keeps the secret in step with a regenerated bearer key on the next start.
        var created = await manager.UpsertAsync(settings.MachineId, descriptor, cancellationToken).ConfigureAwait(false);
        _logger.Information("MCP machine client {ClientId} {Action}", settings.MachineId, created ? "registered" : "updated");
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
