/*
 * Abstract Quartz job base: subclasses implement Execute, and the two builder hooks default to
 * identities built from the class name with any trailing Job removed.
 */
namespace Dalrotix.JobScheduler.Common.Jobs;

using Quartz;

public abstract class BaseJob : IJob
{
    public abstract Task Execute(IJobExecutionContext context);

    private string JobName
    {
        get
        {
            var name = GetType().Name;
            // CleanupJob yields Cleanup, while a class named just Job keeps its name, since
            // trimming would leave it empty.
            if (name.EndsWith("Job", StringComparison.Ordinal) && name.Length > "Job".Length)
            {
                return name[..^"Job".Length];
            }

            return name;
        }
    }

    public virtual JobBuilder JobBuilder(JobBuilder builder)
    {
        return builder.WithIdentity($"{JobName}-Job");
    }

    public virtual TriggerBuilder TriggerBuilder(TriggerBuilder builder)
    {
        return builder.WithIdentity($"{JobName}-Tigger");
    }
}
