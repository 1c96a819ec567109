/*
 * Quartz job that passes the trigger's cancellation token to IAuditMarker.MarkEligibleForDeletion
 * and logs start, completion, cancellation or failure. DisallowConcurrentExecution stops Quartz
 * from running two instances of this job at once. The marker runs synchronously, so the job
 * returns an already completed task.
 */
using Quartz;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;
using System;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Jobs;

[DisallowConcurrentExecution]
public sealed class MarkAuditsForDeletionJob : IJob
{
    /// <summary>
    /// Interval exposed as a public constant; nothing in this class reads it.
    /// </summary>
    public const int JobIntervalInMinutes = 15;

    private readonly ILokiLogger _logger;
    private readonly IAuditMarker _marker;

    public MarkAuditsForDeletionJob(ILokiLogger logger, IAuditMarker marker)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(marker);

        _logger = logger;
        _marker = marker;
    }

    public Task Execute(IJobExecutionContext context)
    {
        _logger.Information("[MarkAuditsForDeletionJob.Execute] Job started");

        try
        {
            _marker.MarkEligibleForDeletion(context.CancellationToken);
            _logger.Information("[MarkAuditsForDeletionJob.Execute] Job completed");
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            // Only cancellation requested through this job's own token is logged and swallowed.
            // Any other OperationCanceledException falls to the general handler below and is
            // rethrown.
            _logger.Information("[MarkAuditsForDeletionJob.Execute] Cancelled");
        }
        catch (Exception ex)
        {
            _logger.Fatal(ex, "[MarkAuditsForDeletionJob.Execute] Unexpected error");
            // Rethrown after logging so Quartz still sees the job as failed.
            throw;
        }

        return Task.CompletedTask;
    }
}
