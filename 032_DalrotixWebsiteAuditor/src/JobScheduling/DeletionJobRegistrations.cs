using Quartz;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Jobs;

namespace Dalrotix.WebsiteAuditor.JobScheduling;

public static class DeletionJobRegistrations
{
	/// <summary>
	/// Registers all deletion-related Quartz jobs.
	/// Call this from DesktopQuartzJobSchedulerExtensions.
	/// </summary>
	public static void RegisterDeletionJobs(this IServiceCollectionQuartzConfigurator configurator)
	{
		// Marking is registered before processing; the processing trigger also starts a minute
		// later, so the first run can find audits that were just marked.
		configurator.AddMarkAuditsForDeletionJob();
		configurator.AddProcessAuditDeletionsJob();
	}

	/// <summary>
	/// Registers the MarkAuditsForDeletionJob.
	/// This job runs every 15 minutes by default and identifies audits that need cleanup.
	/// </summary>
	internal static void AddMarkAuditsForDeletionJob(this IServiceCollectionQuartzConfigurator configurator)
	{
		JobKey jobKey = new JobKey("MarkAuditsForDeletionJob", "maintenance");

		configurator
			.AddJob<MarkAuditsForDeletionJob>(jobKey, (IJobConfigurator config) =>
			{
				// A run that overlaps the next trigger is delayed rather than run in parallel on
				// the same audits.
				config.DisallowConcurrentExecution();
				config.WithIdentity(jobKey);
			})
			.AddTrigger((ITriggerConfigurator trigger) =>
			{
				trigger
					.ForJob(jobKey)
					.WithIdentity("MarkAuditsForDeletionJob_Trigger", "maintenance")
					.WithSimpleSchedule((SimpleScheduleBuilder schedule) =>
					{
						schedule
							.WithIntervalInMinutes(15)
							.RepeatForever()
							.WithMisfireHandlingInstructionNextWithExistingCount();
					});
			});
	}

	/// <summary>
	/// Registers the ProcessAuditDeletionsJob.
	/// This job runs every 15 minutes by default and processes marked audits for deletion.
	/// </summary>
	internal static void AddProcessAuditDeletionsJob(this IServiceCollectionQuartzConfigurator configurator)
	{
		JobKey jobKey = new JobKey("ProcessAuditDeletionsJob", "maintenance");

		configurator
			.AddJob<ProcessAuditDeletionsJob>(jobKey, (IJobConfigurator config) =>
			{
				config.DisallowConcurrentExecution();
				config.WithIdentity(jobKey);
			})
			.AddTrigger((ITriggerConfigurator trigger) =>
			{
				trigger
					.ForJob(jobKey)
					.WithIdentity("ProcessAuditDeletionsJob_Trigger", "maintenance")
					// Avoid burst of maintenance work on service start
					.StartAt(DateTimeOffset.UtcNow.AddMinutes(1))
					.WithSimpleSchedule((SimpleScheduleBuilder schedule) =>
					{
						schedule
							.WithIntervalInMinutes(15)
							.RepeatForever()
							.WithMisfireHandlingInstructionNextWithExistingCount();
					});
			});
	}
}
