/*
 * Registers the orphaned-audit data cleanup job and its cron trigger with Quartz in the
 * maintenance group. The trigger fires daily at 03:15, since the Quartz cron fields read as second
 * 0, minute 15, hour 3. Desktop configurations return before anything is registered.
 */
using Quartz;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Jobs;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits;

/// <summary>
/// Quartz job registrations for orphaned-audit maintenance.
/// </summary>
public static class OrphanedAuditsJobRegistrations
{
    /// <summary>
    /// 03:15 every day.
    /// </summary>
    internal const string DailyAt0315Cron = "0 15 3 * * ?";

    // Not registered for Desktop.
    internal static void AddOrphanedAuditDataCleanupJob(this IServiceCollectionQuartzConfigurator configurator, DalrotixConfig dalrotixConfig)
    {
        if (dalrotixConfig.IsDesktop)
        {
            return;
        }

        var jobKey = new JobKey(nameof(OrphanedAuditDataCleanupJob), "maintenance");
        configurator.AddJob<OrphanedAuditDataCleanupJob>(jobKey, config =>
        {
            // Runs never overlap. With DoNothing, a missed firing is not replayed, and the job
            // waits for the next scheduled 03:15.
            config.DisallowConcurrentExecution();
            config.WithIdentity(jobKey);
        }).AddTrigger(trigger => trigger
            .ForJob(jobKey)
            .WithIdentity($"{nameof(OrphanedAuditDataCleanupJob)}_Trigger", "maintenance")
            .WithCronSchedule(DailyAt0315Cron, cron => cron.WithMisfireHandlingInstructionDoNothing()));
    }
}
