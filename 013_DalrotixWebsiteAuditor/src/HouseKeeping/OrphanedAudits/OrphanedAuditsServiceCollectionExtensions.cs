/*
 * Registers the scoped services for orphaned-audit cleanup. The file-system directory age checker
 * is always registered. The cleaner depends on install type: the deleting OrphanedAuditDataCleaner
 * on desktop and the log-only CloudOrphanedAuditDataCleaner otherwise.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;

public static class OrphanedAuditsServiceCollectionExtensions
{
    internal static void AddOrphanedAuditsServices(this IServiceCollection services, DalrotixConfig dalrotixConfig)
    {
        _ = services.AddScoped<IDirectoryAgeChecker, SystemDirectoryAgeChecker>();

        if (dalrotixConfig.IsDesktop)
        {
            _ = services.AddScoped<IOrphanedAuditDataCleaner, OrphanedAuditDataCleaner>();
        }
        else
        {
            _ = services.AddScoped<IOrphanedAuditDataCleaner, CloudOrphanedAuditDataCleaner>();
        }
    }
}
