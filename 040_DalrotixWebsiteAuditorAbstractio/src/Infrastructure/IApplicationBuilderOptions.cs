using System.Reflection;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Upgrade;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;

/// <summary>
/// Everything the host needs at startup, supplied together before the application is built.
/// </summary>
public interface IApplicationBuilderOptions
{
    /// <summary>
    /// Gets or sets the assembly of the application.
    /// </summary>
    public Assembly ApplicationAssembly { get; set; }

    /// <summary>
    /// Gets or sets the configuration settings for Dalrotix.
    /// </summary>
    public DalrotixConfig DalrotixConfig { get; set; }

    /// <summary>
    /// Gets or sets the client for retrieving crawler limits.
    /// </summary>
    public ICrawlerLimitsClient CrawlerLimitsClient { get; set; }

    /// <summary>
    /// Gets or sets the client for interacting with the license API.
    /// </summary>
    public ILicenseClient LicenseClient { get; set; }

    /// <summary>
    /// Gets or sets the client for interacting with the upgrade API.
    /// </summary>
    public IUpgrader Upgrader { get; set; }

    /// <summary>
    /// Gets or sets the Data resolver which gets Latest License and Server Profile datas
    /// </summary>
    public ILicenseClientContext LicenseClientContext { get; set; }

    /// <summary>
    /// Gets or sets the logger for logging events and messages.
    /// </summary>
    public ILokiLogger Logger { get; set; }

    /// <summary>
    /// Gets or sets the audit logger for tracking changes.
    /// </summary>
    public IAuditLokiLogger AuditLogger { get; set; }
}
