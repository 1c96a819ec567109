/*
 * Quartz job that awaits IAuditDeletionProcessor.ProcessAsync with the trigger's cancellation
 * token and logs start, completion, cancellation or failure. DisallowConcurrentExecution stops
 * overlapping runs, so one deletion pass finishes before the next begins.
 */
using Quartz;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;
using System;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Jobs;

[DisallowConcurrentExecution]
public sealed class ProcessAuditDeletionsJob : IJob
{
    public const int JobIntervalInMinutes = 15;

    private readonly ILokiLogger _logger;
    private readonly IAuditDeletionProcessor _processor;

    public ProcessAuditDeletionsJob(ILokiLogger logger, IAuditDeletionProcessor processor)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(processor);

        _logger = logger;
        _processor = processor;
    }

    /// <summary>
    /// Because the method is async and awaits the processor, exceptions from the returned task
    /// reach the catch blocks below.
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        _logger.Information("[ProcessAuditDeletionsJob.Execute] Job started");

        try
        {
            await _processor.ProcessAsync(context.CancellationToken);
            _logger.Information("[ProcessAuditDeletionsJob.Execute] Job completed");
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            // The filter swallows only cancellation from the job's own token; other
            // OperationCanceledExceptions are logged as fatal and rethrown.
            _logger.Information("[ProcessAuditDeletionsJob.Execute] Cancelled");
        }
        catch (Exception ex)
        {
            _logger.Fatal(ex, "[ProcessAuditDeletionsJob.Execute] Unexpected error");
            throw;
        }
    }
}
