/*
 * Runs the injected orphaned-audit cleaner as a Quartz job, passing the scheduler's cancellation
 * token through and logging start and completion. A cancellation that the token actually requested
 * is logged and treated as a normal finish. Any other exception is logged as fatal and rethrown so
 * Quartz records the run as failed.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Jobs;

using Quartz;
using Dalrotix.Monitoring.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

[DisallowConcurrentExecution]
public sealed class OrphanedAuditDataCleanupJob : IJob
{
    private readonly ILokiLogger _logger;
    private readonly IOrphanedAuditDataCleaner _cleaner;

    public OrphanedAuditDataCleanupJob(ILokiLogger logger, IOrphanedAuditDataCleaner cleaner)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(cleaner);

        this._logger = logger;
        this._cleaner = cleaner;
    }

    public Task Execute(IJobExecutionContext context)
    {
        this._logger.Information("[OrphanedAuditDataCleanupJob.Execute] Job started");

        try
        {
            // CleanUp runs synchronously, so the completed task returned below is reached only
            // after the whole pass ends.
            this._cleaner.CleanUp(context.CancellationToken);
            this._logger.Information("[OrphanedAuditDataCleanupJob.Execute] Job completed");
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            this._logger.Information("[OrphanedAuditDataCleanupJob.Execute] Cancelled");
        }
        catch (Exception ex)
        {
            this._logger.Fatal(ex, "[OrphanedAuditDataCleanupJob.Execute] Unexpected error");
            throw;
        }

        return Task.CompletedTask;
    }
}
