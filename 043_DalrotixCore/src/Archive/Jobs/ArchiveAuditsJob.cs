/*
 * Quartz job that only re-normalizes crawl archive states through ArchiveService and completes
 * synchronously.
 */
using Quartz;

namespace Dalrotix.Core.Archive.Jobs;

public sealed class ArchiveAuditsJob : AbstractArchiveJob
{
    public override Task Execute(IJobExecutionContext context)
    {
        ArchiveService.ReSyncAuditArchiveStates();
        return Task.CompletedTask;
    }
}
