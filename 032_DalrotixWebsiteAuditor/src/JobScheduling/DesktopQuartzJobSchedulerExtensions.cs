using Quartz;
using Serilog;
using Dalrotix.Core.Archive.Jobs;
using Dalrotix.JobScheduler.Common.Infrastructure;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.HouseKeeping;

namespace Dalrotix.WebsiteAuditor.JobScheduling;

public static class DesktopQuartzJobSchedulerExtensions
{
	/// <summary>
	/// Adds Quartz.NET job scheduling infrastructure with SQLite storage for desktop applications.
	/// </summary>
	/// <remarks>
	/// This extension method configures the .NET host with Quartz.NET job scheduling, using the
	/// .NET host's lifetime rather than manually managing scheduler start and shutdown. Jobs and triggers
	/// can be registered via the .AddJob and .AddTrigger methods exposed on the <see cref="T:Quartz.IServiceCollectionQuartzConfigurator" />
	///
	/// The <see cref="M:Quartz.IServiceCollectionQuartzConfigurator.UsePersistentStore(System.Action{Quartz.AdoProviderOptions})" />
	/// will configure a Quartz.NET database used to persist scheduler state, allowing jobs/triggers to
	/// survive restarts.
	///
	/// Use standard Quartz.NET<see cref="T:Quartz.IScheduler" /> and job execution constructs to schedule and execute jobs.
	/// </remarks>
	/// <param name="services">The service collection to configure.</param>
	public static void AddDesktopQuartzJobScheduler(this IServiceCollection services, DalrotixConfig dalrotixConfig, ILogger logger, Action<IServiceCollectionQuartzConfigurator> quartzConfigurator = null)
	{
		// Jobs are registered only for desktop installs; other hosts get no Quartz infrastructure
		// from this method.
		if (!dalrotixConfig.IsDesktop)
		{
			return;
		}

		logger.Information("Registering audit deletion Quartz jobs");
		// Scheduler state is stored in SQLite under the data directory, so triggers persist across
		// restarts.
		services.AddQuartzSqliteInfrastructure(dalrotixConfig.DataDirectories.DataDirectory, delegate(IServiceCollectionQuartzConfigurator options)
		{
			// Register deletion and house keeping jobs
			options.RegisterDeletionJobs();
			options.RegisterHouseKeepingJobs(dalrotixConfig);
			options.RegisterLegacyAwsArchivingJobs(dalrotixConfig, logger);

			// Allow caller to register additional jobs/triggers before startup finalizes
			quartzConfigurator?.Invoke(options);
		});
	}
}
