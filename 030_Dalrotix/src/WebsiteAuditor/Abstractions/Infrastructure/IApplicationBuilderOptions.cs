/*
 * Holds, as settable properties, the application assembly, the configuration, crawler-limit,
 * license, upgrade and logging services, and a headless-mode flag that an application builder
 * reads while it sets up the host.
 */
using System.Reflection;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Upgrade;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure
{
    public interface IApplicationBuilderOptions
    {
        Assembly ApplicationAssembly { get; set; }
        DalrotixConfig DalrotixConfig { get; set; }
        ICrawlerLimitsClient CrawlerLimitsClient { get; set; }
        ILicenseClient LicenseClient { get; set; }
        IUpgrader Upgrader { get; set; }
        ILicenseClientContext LicenseClientContext { get; set; }
        ILokiLogger Logger { get; set; }
        IAuditLokiLogger AuditLogger { get; set; }
        bool AgentHeadlessMode { get; set; }
    }
}
