using System.Reflection;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Upgrade;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// This is the set of options to instantiate the Application Builder using code i.e WebsiteAuditorApp.
/// </summary>
public sealed class ApplicationBuilderOptions : IApplicationBuilderOptions, IApplicationBuilderWebOptions
{
    /// <summary>
    /// Every reference member is nullable with no default, so consumers must tolerate any of them
    /// being unset.
    /// </summary>
    public Assembly? ApplicationAssembly { get; set; }
    public DalrotixConfig? DalrotixConfig { get; set; }
    public ICrawlerLimitsClient? CrawlerLimitsClient { get; set; }
    public ILicenseClient? LicenseClient { get; set; }
    public ILicenseClientContext? LicenseClientContext { get; set; }
    public ILokiLogger? Logger { get; set; }
    public IUpgrader? Upgrader { get; set; }

    /// <summary>
    /// These four forward to DalrotixConfig without a null check, so reading any of them before
    /// DalrotixConfig is set throws NullReferenceException.
    /// </summary>
    public string? ApiSecretKey => this.DalrotixConfig!.ApiSecretKey;
    public string? Host => this.DalrotixConfig!.Host;
    public int Port => this.DalrotixConfig!.Port;
    public bool IsDebugging => this.DalrotixConfig!.IsDebugging;
    /// <summary>
    /// Null and an empty list are both possible; callers should treat them alike unless they
    /// deliberately distinguish.
    /// </summary>
    public List<Assembly>? ControllersAssemblies { get; set; }
    public Core.Data.IConnectionStringBuilder? ConnectionStringBuilder { get; set; }
    public IAuditLokiLogger? AuditLogger { get; set; }
    /// <summary>
    /// Defaults to false; KestrelPortOverride only takes effect when this is set to true.
    /// </summary>
    public bool AgentHeadlessMode { get; set; } = false;

    /// <summary>
    /// When set, overrides the port returned by <c>DetermineListeningPort</c>.
    /// Used by the headless Relay session so its API can bind to the requested
    /// port instead of using the configured <c>LocalApiPort</c>. Must be paired
    /// with <c>AgentHeadlessMode = true</c> so the Kestrel config but
    /// <c>UseUrls</c> call defers the listener assignment to
    /// <c>CrawlerWebHost.Start</c> (which honors <c>DALROTIX_API_URL</c> /
    /// <c>DALROTIX_MCP_URL</c> env vars set by RelaySessionManager).</summary>
    public int? KestrelPortOverride { get; set; } = null;

    /// <summary>
    /// When set in headless mode, overrides the port reported to MCP clients
    /// via the served <c>mcp.json</c>. Defaults to <see cref="KestrelPortOverride"/>
    /// when not specified — i.e. the API and MCP bind the same single port and
    /// the manifest reflects that.</summary>
    public int? McpPortOverride { get; set; } = null;

    /// <summary>
    /// Factory invoked by <see cref="ApplicationBuilderConfigurator"/> to construct the
    /// <see cref="Abstractions.Relay.IRelaySession"/> for this host. The Desktop
    /// configuration host ignores this field (its session is local). Standalone headless Relay
    /// sets it from Backend's <c>AddRelaySessionHost</c> extension and passes a
    /// <see cref="RelaySessionContext"/> whose fields capture the host-built
    /// dependencies.</summary>
    public Func<RelaySessionContext, Abstractions.Relay.IRelaySession>? RelaySessionFactory { get; set; } = null;

    /// <summary>
    /// Optional platform-provided handle that holds the OS "system required to wake"
    /// power assertion for the duration of an audit session. Desktop sets this on
    /// Windows/macOS/Linux; the headless Relay host leaves it null and the
    /// configurator falls back to a <see cref="Relay.NullAuditWakeLock"/>.</summary>
    public Dalrotix.WebsiteAuditor.Abstractions.Infrastructure.IAuditWakeLock? AuditWakeLock { get; set; } = null;
}
