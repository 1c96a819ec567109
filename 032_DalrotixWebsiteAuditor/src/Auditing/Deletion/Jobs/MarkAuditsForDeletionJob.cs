/*
 * Quartz job that runs the injected marker's synchronous pass to flag eligible audits and crawls
 * for deletion, logs start and completion, then returns an already completed task.
 * DisallowConcurrentExecution stops Quartz from overlapping runs of this job.
 */
using Quartz;
using Serilog;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Jobs
{
    [DisallowConcurrentExecution]
    public sealed class MarkAuditsForDeletionJob : IJob
    {
        public const int JobIntervalInMinutes = 15;

        private readonly ILogger _logger;
        private readonly IAuditMarker _marker;

        public MarkAuditsForDeletionJob(
            ILokiLogger logger,
            IAuditMarker marker)
        {
            ArgumentNullException.ThrowIfNull(logger);
            ArgumentNullException.ThrowIfNull(marker);

            // Log entries carry this job's type as their source context.
            _logger = logger.ForContext(GetType());
            _marker = marker;
        }

        public Task Execute(IJobExecutionContext context)
        {
            _logger.Information("Job started");
            try
            {
                _marker.MarkEligibleForDeletion(context.CancellationToken);
                _logger.Information("Job completed");
            }
            catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
            {
                // Only a cancellation raised while the job's own token is cancelled is swallowed;
                // any other exception reaches Quartz and skips the completion log.
                _logger.Information("Cancelled");
            }

            return Task.CompletedTask;
        }
    }
}
