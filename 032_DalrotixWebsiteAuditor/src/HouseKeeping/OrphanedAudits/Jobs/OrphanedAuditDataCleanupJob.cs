/*
 * Runs the orphaned audit data cleanup as a Quartz job, handing the job's cancellation token to
 * the injected cleaner and logging start and end. CleanUp is called synchronously, so Execute
 * finishes the work before it returns an already-completed task.
 */
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;
using Quartz;
using Serilog;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Jobs;

/// <summary>
/// Quartz will not start this job definition again while a previous execution is still running.
/// </summary>
[DisallowConcurrentExecution]
public sealed class OrphanedAuditDataCleanupJob : IJob
{
    private readonly ILogger _logger;
    private readonly IOrphanedAuditDataCleaner _cleaner;

    public OrphanedAuditDataCleanupJob(ILokiLogger logger, IOrphanedAuditDataCleaner cleaner)
    {
        ArgumentNullException.ThrowIfNull(logger, nameof(logger));
        ArgumentNullException.ThrowIfNull(cleaner, nameof(cleaner));

        _logger = logger.ForContext(GetType());
        _cleaner = cleaner;
    }

    public Task Execute(IJobExecutionContext context)
    {
        _logger.Information("Job started");

        // Only an OperationCanceledException raised after the job's own token was cancelled is
        // logged as a cancellation; every other exception, including a cancellation from another
        // source, propagates to Quartz.
        try
        {
            _cleaner.CleanUp(context.CancellationToken);
            _logger.Information("Job completed");
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            _logger.Information("Cancelled");
        }

        return Task.CompletedTask;
    }
}
