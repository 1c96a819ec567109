using System.Collections.Generic;
using System.Reflection;
using Dalrotix.Core.Data;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Upgrade;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Exposes the same settings through both builder option interfaces; the DalrotixConfig-backed
/// properties throw until DalrotixConfig is assigned.
/// </summary>
public sealed class ApplicationBuilderOptions : IApplicationBuilderOptions, IApplicationBuilderWebOptions
{
    public Assembly? ApplicationAssembly { get; set; }

    /// <summary>
    /// Initialised to null! so the non-nullable contract holds only once the builder assigns it;
    /// ApiSecretKey, Host, Port and IsDebugging all read through it.
    /// </summary>
    public DalrotixConfig DalrotixConfig { get; set; } = null!;

    /// <summary>
    /// Gets the SecretKey By Settings
    /// </summary>
    public string ApiSecretKey => DalrotixConfig.ApiSecretKey;

    /// <summary>
    /// Gets the Host By Settings
    /// </summary>
    public string Host => DalrotixConfig.Host;

    /// <summary>
    /// Gets the Port By Settings
    /// </summary>
    public int Port => DalrotixConfig.Port;

    /// <summary>
    /// Gets the IsDebugging By Settings
    /// </summary>
    public bool IsDebugging => DalrotixConfig.IsDebugging;

    public List<Assembly>? ControllersAssemblies { get; set; }

    public ICrawlerLimitsClient? CrawlerLimitsClient { get; set; }

    /// <summary>
    /// LicenseClient, LicenseClientContext, Logger and Upgrader use null! as well, so they must be
    /// set before any consumer reads them.
    /// </summary>
    public ILicenseClient LicenseClient { get; set; } = null!;

    public ILicenseClientContext LicenseClientContext { get; set; } = null!;

    public IConnectionStringBuilder? ConnectionStringBuilder { get; set; }

    public ILokiLogger Logger { get; set; } = null!;

    public IAuditLokiLogger? AuditLogger { get; set; }

    public IUpgrader Upgrader { get; set; } = null!;

    public bool AgentHeadlessMode { get; set; }

    /// <summary>
    /// Null leaves the configured port in force; a value replaces it.
    /// </summary>
    public int? KestrelPortOverride { get; set; }

    public int? McpPortOverride { get; set; }
}
