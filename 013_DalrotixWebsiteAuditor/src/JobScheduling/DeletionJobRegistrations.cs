/*
 * Registers two maintenance Quartz jobs: one marks audits for deletion and the other processes
 * those deletions. Each runs every 15 minutes forever in the "maintenance" group.
 * RegisterDeletionJobs is the entry point and calls both helpers. Each helper builds a single
 * JobKey and uses it for both the job identity and the trigger's ForJob, which is what binds that
 * trigger to that job.
 */
using Quartz;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Jobs;

namespace Dalrotix.WebsiteAuditor.JobScheduling;

public static class DeletionJobRegistrations
{
    public static void RegisterDeletionJobs(this IServiceCollectionQuartzConfigurator configurator)
    {
        AddMarkAuditsForDeletionJob(configurator);
        AddProcessAuditDeletionsJob(configurator);
    }

    internal static void AddMarkAuditsForDeletionJob(this IServiceCollectionQuartzConfigurator configurator)
    {
        var jobKey = new JobKey("MarkAuditsForDeletionJob", "maintenance");

        configurator.AddJob<MarkAuditsForDeletionJob>(jobKey, 
            config =>
            {
                // A fire that comes due while a previous run of this job key is still executing
                // waits, so two marking passes never overlap.
                config.DisallowConcurrentExecution();
                config.WithIdentity(jobKey);
                
            }).AddTrigger(
            trigger =>
            {
                trigger
                    .ForJob(jobKey)
                    .WithIdentity("MarkAuditsForDeletionJob_Trigger", "maintenance")
                    .WithSimpleSchedule(schedule =>
                    {
                        // On a misfire, Quartz skips the missed fire and waits for the next
                        // scheduled time, leaving the repeat count unchanged.
                        schedule
                            .WithIntervalInMinutes(15)
                            .RepeatForever()
                            .WithMisfireHandlingInstructionNextWithExistingCount();
                    });
            });
    }

    internal static void AddProcessAuditDeletionsJob(this IServiceCollectionQuartzConfigurator configurator)
    {
        var jobKey = new JobKey("ProcessAuditDeletionsJob", "maintenance");

        configurator.AddJob<ProcessAuditDeletionsJob>(jobKey, 
            config =>
            {
                config.DisallowConcurrentExecution();
                config.WithIdentity(jobKey);
                
            }).AddTrigger(
            trigger =>
            {
                // This trigger starts one minute after it is built, while the marking trigger has
                // no StartAt and starts at once. With equal 15-minute intervals, each processing
                // run therefore falls about a minute after a marking run.
                trigger
                    .ForJob(jobKey)
                    .WithIdentity("ProcessAuditDeletionsJob_Trigger", "maintenance")
                    .StartAt(DateTimeOffset.UtcNow.AddMinutes(1))
                    .WithSimpleSchedule(schedule =>
                    {
                        schedule
                            .WithIntervalInMinutes(15)
                            .RepeatForever()
                            .WithMisfireHandlingInstructionNextWithExistingCount();
                    });
            });
    }
}
