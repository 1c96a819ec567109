/*
 * Sample job that prints a console line; its trigger takes the name and group of Key and a weekly
 * Monday cron schedule.
 */
namespace Dalrotix.JobScheduler.Common.Jobs;

using Quartz;

public sealed class WeeklyJob : BaseJob
{
    public static readonly JobKey Key = new("monday-job-name", "job-group-name");

    public override Task Execute(IJobExecutionContext context)
    {
        Console.WriteLine("Monday's job was executed!");
        return Task.CompletedTask;
    }

    public override TriggerBuilder TriggerBuilder(TriggerBuilder builder)
    {
        // The cron fields read second 0, minute 15, hour 9, any day of month, every month, Monday;
        // firing starts no earlier than one minute after the trigger is built.
        return builder.WithIdentity(Key.Name, Key.Group)
            .WithDescription("Example job that is scheduled every monday at 9:15 AM")
            .WithCronSchedule(
                "0 15 9 ? * MON")
            .StartAt(DateTimeOffset.UtcNow.AddMinutes(1));
    }
}
