/*
 * Sets up a SQLite-backed Quartz scheduler, stored in the data directory, for desktop installs
 * only. It registers the deletion and housekeeping jobs, followed by any extra jobs the caller
 * supplies.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Serilog;
using Dalrotix.JobScheduler.Common.Infrastructure;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping;

namespace Dalrotix.WebsiteAuditor.JobScheduling;

public static class DesktopQuartzJobSchedulerExtensions
{
    public static void AddDesktopQuartzJobScheduler(this IServiceCollection services, DalrotixConfig dalrotixConfig, ILogger logger, Action<IServiceCollectionQuartzConfigurator> quartzConfigurator = null)
    {
        // On non-desktop configs nothing is registered at all, and the caller's configurator is
        // never invoked.
        if (dalrotixConfig.IsDesktop is false)
        {
            return;
        }

        logger.Information("[DesktopQuartzJobSchedulerExtensions.AddDesktopQuartzJobScheduler] Registering audit deletion Quartz jobs");
        
        services.AddQuartzSqliteInfrastructure(dalrotixConfig.DataDirectories.DataDirectory, options =>
        {
            options.RegisterDeletionJobs();
            options.RegisterHouseKeepingJobs(dalrotixConfig);
            // The caller's callback runs last, after the built-in jobs, and may be null.
            quartzConfigurator?.Invoke(options);
        });
    }
}
