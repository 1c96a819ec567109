/*
 * Registers both housekeeping Quartz jobs on the scheduler configurator: first the path repair
 * job, then the orphaned audit data cleanup job, which is the only one given the configuration.
 */
using Quartz;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths;

namespace Dalrotix.WebsiteAuditor.HouseKeeping;

public static class HouseKeepingJobRegistrations
{
  public static void RegisterHouseKeepingJobs(this IServiceCollectionQuartzConfigurator configurator, DalrotixConfig dalrotixConfig)
  {
    configurator.AddWebsiteAuditPathRepairJob();
    configurator.AddOrphanedAuditDataCleanupJob(dalrotixConfig);
  }
}
