/*
 * Schedules the orphaned-audit cleanup job in the "maintenance" group with a daily cron trigger,
 * and adds nothing at all when the configuration marks a desktop install.
 */
using Quartz;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Jobs;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;

public static class OrphanedAuditsJobRegistrations
{
    /// <summary>
    /// Quartz cron fields are seconds, minutes, hours, day-of-month, month and day-of-week. Here
    /// that is 0 s, 15 min and 3 h on every day, with ? leaving day-of-week unset.
    /// </summary>
    internal const string DailyAt0315Cron = "0 15 3 * * ?";

    internal static void AddOrphanedAuditDataCleanupJob(this IServiceCollectionQuartzConfigurator configurator, DalrotixConfig dalrotixConfig)
    {
        if (dalrotixConfig.IsDesktop)
        {
            return;
        }

        var jobKey = new JobKey(nameof(OrphanedAuditDataCleanupJob), "maintenance");

        // A misfired firing is not run late; the trigger waits for its next scheduled time.
        _ = configurator.AddJob<OrphanedAuditDataCleanupJob>(jobKey, config =>
        {
            config.DisallowConcurrentExecution();
            config.WithIdentity(jobKey);
        }).AddTrigger(trigger => trigger
            .ForJob(jobKey)
            .WithIdentity($"{nameof(OrphanedAuditDataCleanupJob)}_Trigger", "maintenance")
            .WithCronSchedule(DailyAt0315Cron, cron => cron.WithMisfireHandlingInstructionDoNothing()));
    }
}
