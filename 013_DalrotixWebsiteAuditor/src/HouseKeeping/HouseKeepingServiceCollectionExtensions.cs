/*
 * Adds the housekeeping services to the dependency injection container. Null arguments are
 * rejected first; it then delegates to the path repair registrations and to the orphaned audit
 * registrations, and only the latter receives the configuration.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths;

namespace Dalrotix.WebsiteAuditor.HouseKeeping;

public static class HouseKeepingServiceCollectionExtensions
{
  public static void AddAuditHouseKeeping(this IServiceCollection services, DalrotixConfig dalrotixConfig)
  {
    ArgumentNullException.ThrowIfNull(services);
    ArgumentNullException.ThrowIfNull(dalrotixConfig);

    services.AddWebsiteAuditPathsServices();
    services.AddOrphanedAuditsServices(dalrotixConfig);
  }
}
