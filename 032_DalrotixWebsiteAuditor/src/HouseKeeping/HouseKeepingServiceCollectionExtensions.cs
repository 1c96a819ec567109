/*
 * Registers the housekeeping services in one call by delegating to the website-audit-path
 * registrations and then the orphaned-audit registrations.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrotix.WebsiteAuditor.HouseKeeping;

public static class HouseKeepingServiceCollectionExtensions
{
	public static void AddAuditHouseKeeping(this IServiceCollection services, DalrotixConfig dalrotixConfig)
	{
		// Both arguments are checked before anything is registered, so a null fails fast and
		// leaves nothing half-registered.
		ArgumentNullException.ThrowIfNull(services);
		ArgumentNullException.ThrowIfNull(dalrotixConfig);

		services.AddWebsiteAuditPathsServices();
		services.AddOrphanedAuditsServices(dalrotixConfig);
	}
}
