/*
 * Quartz job that awaits the injected processor's pass over crawls and audits flagged for
 * deletion, logging start and completion. DisallowConcurrentExecution keeps Quartz from starting
 * another run while one is still in progress.
 */
using Quartz;
using Serilog;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Jobs
{
    [DisallowConcurrentExecution]
    public sealed class ProcessAuditDeletionsJob : IJob
    {
        public const int JobIntervalInMinutes = 15;

        private readonly ILogger _logger;
        private readonly IAuditDeletionProcessor _processor;

        public ProcessAuditDeletionsJob(
            ILokiLogger logger,
            IAuditDeletionProcessor processor)
        {
            ArgumentNullException.ThrowIfNull(logger);
            ArgumentNullException.ThrowIfNull(processor);

            // Log entries carry this job's type as their source context.
            _logger = logger.ForContext(GetType());
            _processor = processor;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            _logger.Information("Job started");
            try
            {
                await _processor.ProcessAsync(context.CancellationToken);
                _logger.Information("Job completed");
            }
            catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
            {
                // Swallowed only when the job's token requested cancellation, so a shutdown ends
                // quietly; any other failure propagates to Quartz.
                _logger.Information("Cancelled");
            }
        }
    }
}
