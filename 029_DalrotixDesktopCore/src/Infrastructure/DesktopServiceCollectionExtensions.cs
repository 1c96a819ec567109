using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Common.Configuration;
using Dalrotix.Core.Metrics;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Dalrotix.WebsiteAuditor.Infrastructure;

namespace Dalrotix.Desktop.Core.Infrastructure;

public static class DesktopServiceCollectionExtensions
{
    /// <summary>
    /// Registers the desktop's own services beside what the application builder registers: the
    /// process logger as the compatibility logger, the metrics client, the restart policy and the
    /// relay host of this machine.
    /// </summary>
    public static IServiceCollection AddDesktopServices(
        this IServiceCollection services,
        DalrotixConfig dalrotixConfig,
        ILokiLogger logger,
        EnvironmentType environmentType,
        IMetricsClient metricsClient)
    {
        services.AddSingleton((ICompatibilityLokiLogger)logger);
        services.AddSingleton(metricsClient);
        services.AddSingleton<IApplicationRestartService, ApplicationRestartService>();
        services.AddSingleton<IRelayHostProvider, SettingsRelayHostProvider>();

        return services;
    }
}
