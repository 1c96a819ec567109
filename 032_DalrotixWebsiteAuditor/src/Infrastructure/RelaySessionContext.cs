using Microsoft.Extensions.Configuration;
using Dalrotix.Configuration;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Per-session context handed to <see cref="ApplicationBuilderOptions.RelaySessionFactory"/>.
/// Carries every dependency a <see cref="Relay.RelaySession"/> needs so the host
/// class stays in WebsiteAuditor.Host without leaking concrete dependencies into
/// ApplicationBuilderConfigurator. The Desktop configuration host does not use this
/// type.</summary>
public sealed record RelaySessionContext(
    SettingsHelper Settings,
    IServiceProvider Services,
    IConfiguration Configuration,
    ILicenseClient LicenseClient,
    ILicenseClientContext LicenseClientContext,
    ILokiLogger Logger,
    int ApiPort,
    int McpPort);
