/*
 * A single cleanup operation, CleanUp, that takes a cancellation token.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services
{
    public interface IOrphanedAuditDataCleaner
    {
        void CleanUp(CancellationToken cancellationToken);
    }
}
