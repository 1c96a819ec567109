/*
 * Registers the orphaned-audit services as scoped. One directory age checker serves every host,
 * and the cleaner implementation is chosen once at registration from the Desktop flag: Desktop
 * resolves OrphanedAuditDataCleaner and every other host resolves CloudOrphanedAuditDataCleaner.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;

public static class OrphanedAuditsServiceCollectionExtensions
{
    internal static void AddOrphanedAuditsServices(this IServiceCollection services, DalrotixConfig dalrotixConfig)
    {
        services.AddScoped<IDirectoryAgeChecker, SystemDirectoryAgeChecker>();

        // Desktop and Cloud get different cleaners.
        if (dalrotixConfig.IsDesktop)
        {
            services.AddScoped<IOrphanedAuditDataCleaner, OrphanedAuditDataCleaner>();
        }
        else
        {
            services.AddScoped<IOrphanedAuditDataCleaner, CloudOrphanedAuditDataCleaner>();
        }
    }
}
