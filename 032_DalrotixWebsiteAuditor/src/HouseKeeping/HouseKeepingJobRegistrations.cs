/*
 * Adds the housekeeping Quartz jobs in one call: it registers the path repair job first, then the
 * orphaned-audit cleanup job, which is the only one that takes the config.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths;
using Quartz;

namespace Dalrotix.WebsiteAuditor.HouseKeeping;

public static class HouseKeepingJobRegistrations
{
	public static void RegisterHouseKeepingJobs(this IServiceCollectionQuartzConfigurator configurator, DalrotixConfig dalrotixConfig)
	{
		configurator.AddWebsiteAuditPathRepairJob();
		configurator.AddOrphanedAuditDataCleanupJob(dalrotixConfig);
	}
}
