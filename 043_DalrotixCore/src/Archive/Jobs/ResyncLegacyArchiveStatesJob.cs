using Quartz;
using System.Threading.Tasks;

namespace Dalrotix.Core.Archive.Jobs;

/// <summary>
/// A job that re-syncs the archive states of audits, to account for the states changing.
/// </summary>
public sealed class ResyncLegacyArchiveStatesJob : AbstractLegacyAwsArchiveJob
{
    public override Task Execute(IJobExecutionContext context)
    {
        LegacyAwsArchiveService.ReSyncAuditArchiveStates();
        return Task.CompletedTask;
    }
}
