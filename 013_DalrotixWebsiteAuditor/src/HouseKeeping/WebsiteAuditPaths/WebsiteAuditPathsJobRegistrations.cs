/*
 * Registers the path repair job in the "maintenance" group with two triggers. One fires once, two
 * minutes after this method runs. The other is a daily cron trigger at 02:45 whose missed firings
 * are skipped rather than run late.
 */
using Quartz;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Jobs;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths;

public static class WebsiteAuditPathsJobRegistrations
{
  public const int StartupDelayMinutes = 2;

  /// <summary>
  /// Quartz cron fields are seconds, minutes, hours, day of month, month and day of week; "?"
  /// leaves the day of week unspecified.
  /// </summary>
  internal const string DailyAt0245Cron = "0 45 2 * * ?";

  internal static void AddWebsiteAuditPathRepairJob(this IServiceCollectionQuartzConfigurator configurator)
  {
    var jobKey = new JobKey(nameof(WebsiteAuditPathRepairJob), "maintenance");

    configurator
      .AddJob<WebsiteAuditPathRepairJob>(jobKey, config =>
      {
        config.DisallowConcurrentExecution();
        config.WithIdentity(jobKey);
      })
      .AddTrigger(trigger => trigger
        .ForJob(jobKey)
        .WithIdentity(nameof(WebsiteAuditPathRepairJob) + "_StartupTrigger", "maintenance")
        .StartAt(DateTimeOffset.UtcNow.AddMinutes(StartupDelayMinutes)))
      .AddTrigger(trigger => trigger
        .ForJob(jobKey)
        .WithIdentity(nameof(WebsiteAuditPathRepairJob) + "_DailyTrigger", "maintenance")
        .WithCronSchedule(DailyAt0245Cron, cron => cron
          .WithMisfireHandlingInstructionDoNothing()));
  }
}
