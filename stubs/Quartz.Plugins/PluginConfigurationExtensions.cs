// Stand-in for the Quartz.Plugins and Quartz.Plugins.TimeZoneConverter packages of Quartz 3.x,
// which no registry serves: UseJobAutoInterrupt and UseTimeZoneConverter as
// 023_DalrotixJobSchedulerCommon's QuartzDependencyInjection calls them, built on Quartz itself.
using System.Collections.Concurrent;
using Quartz.Listener;
using Quartz.Util;

namespace Quartz;

public sealed class JobAutoInterruptOptions
{
	public TimeSpan DefaultMaxRunTime { get; set; } = TimeSpan.FromMinutes(5);
}

public static class PluginConfigurationExtensions
{
	/// <summary>Interrupts every job that is still running after DefaultMaxRunTime.</summary>
	public static IServiceCollectionQuartzConfigurator UseJobAutoInterrupt(this IServiceCollectionQuartzConfigurator configurator,
		Action<JobAutoInterruptOptions>? configure = null)
	{
		var options = new JobAutoInterruptOptions();
		configure?.Invoke(options);
		configurator.AddJobListener(new JobAutoInterruptListener(options.DefaultMaxRunTime));
		return configurator;
	}

	/// <summary>Lets a schedule name its time zone by a Windows or an IANA id on any system.</summary>
	public static IServiceCollectionQuartzConfigurator UseTimeZoneConverter(this IServiceCollectionQuartzConfigurator configurator)
	{
		TimeZoneUtil.CustomResolver = id =>
			(TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var converted) || TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out converted)) &&
			TimeZoneInfo.TryFindSystemTimeZoneById(converted!, out var zone)
				? zone
				: null;
		return configurator;
	}

	private sealed class JobAutoInterruptListener(TimeSpan maxRunTime) : JobListenerSupport
	{
		private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();

		public override string Name => "JobAutoInterrupt";

		public override Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
		{
			var timer = new CancellationTokenSource();
			_running[context.FireInstanceId] = timer;
			_ = Task.Delay(maxRunTime, timer.Token).ContinueWith(
				_ => context.Scheduler.Interrupt(context.FireInstanceId, CancellationToken.None),
				CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
			return Task.CompletedTask;
		}

		public override Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? jobException, CancellationToken cancellationToken = default)
		{
			if (_running.TryRemove(context.FireInstanceId, out var timer))
			{
				timer.Cancel();
				timer.Dispose();
			}

			return Task.CompletedTask;
		}
	}
}
