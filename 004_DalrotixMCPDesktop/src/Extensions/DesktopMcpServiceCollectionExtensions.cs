using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrotix.Api.Auth;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core;
using Dalrotix.Api.Core.RateLimiting;
using Dalrotix.License.Abstractions;
using Dalrotix.MCP.Abstractions.Extensions;
using Dalrotix.MCP.Authorization;
using Dalrotix.MCP.Desktop.Relay;
using Dalrotix.MCP.Diagnostics;
using Dalrotix.MCP.Extensions;
using Dalrotix.MCP.Listing;
using Dalrotix.MCP.Manifest;
using Dalrotix.MCP.Prompts;
using Dalrotix.MCP.RateLimiting;
using Dalrotix.MCP.Resources;
using Dalrotix.MCP.Tools;
using Dalrotix.Core.Mcp;
using System.Text.Json;

namespace Dalrotix.MCP.Desktop.Extensions;

/// <summary>
/// Extension methods for <see cref="IServiceCollection"/> to register the desktop MCP server:
/// the shared MCP wiring, a <see cref="LocalLicenseContext"/> backed by the desktop's
/// locally-cached subscription license, rate limiting keyed by
/// <see cref="AuthRateLimitIdentityResolver"/>, and <see cref="DesktopMcpClientRegistrar"/>.
/// </summary>
public static class DesktopMcpServiceCollectionExtensions
{
    /// <summary>
    /// Adds the desktop MCP server's services to the service collection with MCP transport
    /// support.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <returns>The same service collection, with the desktop MCP server's services
    /// added.</returns>
    // DI registrations in one method are a flat configuration list, not deeply-nested control
    // flow.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "S138:Functions should not have too many lines of code", Justification = "Flat DI registration list; extracting a helper would only obscure the service composition.")]
    public static IServiceCollection AddDalrotixMcpDesktop(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Shared MCP and API core services are registered first, so the desktop-specific
        // singletons below build on their base registrations.
        services.AddDalrotixMcpShared();
        services.AddDalrotixApiCore();

        // The HTTP context accessor is registered here for per-request identity, which the
        // rate-limit resolver and tool calls depend on.
        services.AddHttpContextAccessor();

        // The desktop's locally-cached subscription license supplies the machine id and
        // decides whether tool calls are licensed.
        services.AddSingleton<ILicenseContext>(sp =>
        {
            // GetService rather than GetRequiredService: when no license client context is
            // registered, the machine id resolves to null and the gate receives null, instead of
            // resolution throwing.
            ILicenseClientContext? license = sp.GetService<ILicenseClientContext>();
            // Both delegates read the license on every call rather than once, so a licence
            // refreshed after startup takes effect without a restart.
            return new LocalLicenseContext(() => license?.SubscriptionLicense?.MachineId, () => DesktopLicenceGate.IsLicenceUsable(license));
        });

        // Registered as a hosted service so that it runs with the host's start and stop lifecycle.
        services.AddSingleton<IHostedService, DesktopMcpClientRegistrar>();

        // The Claude Desktop extension bakes the tools and prompts registered below into its manifest.
        services.AddSingleton<IMcpManifestMetadataProvider, McpManifestMetadataProvider>();

        // The desktop rate-limit configuration is keyed by the auth identity resolver, so limits
        // follow the caller's identity.
        services.AddDalrotixRateLimiting<AuthRateLimitIdentityResolver>(McpRateLimitConfigFactory.CreateDesktopMcpConfig());

        // Tool listings reflect the customer's local cache, so the desktop build uses its own
        // cache window for them.
        return services
            .AddMcpServer(McpServerOptionsExtensions.ConfigureDefaults)
            .WithHttpTransport()
            .WithMcpDiagnostics()
            .WithMcpAuthorization(false)
            .WithRateLimiting()
            .WithToolsListPolicy(McpToolsListFilter.DesktopCacheTimeToLive)
            .WithTools<ProjectsTools>(McpToolSerialization.ToolOptions)
            .WithTools<AuditsTools>(McpToolSerialization.ToolOptions)
            .WithTools<HintsTools>(McpToolSerialization.ToolOptions)
            .WithTools<InsightsTools>(McpToolSerialization.ToolOptions)
            .WithTools<UrlsTools>(McpToolSerialization.ToolOptions)
            .WithTools<HistoryTools>(McpToolSerialization.ToolOptions)
            .WithTools<LostAndFoundTools>(McpToolSerialization.ToolOptions)
            .WithTools<ReportsTools>(McpToolSerialization.ToolOptions)
            .WithPrompts<DalrotixReportPrompts>()
            .WithResources<DalrotixReferenceResources>()
            .Services;
    }
}
