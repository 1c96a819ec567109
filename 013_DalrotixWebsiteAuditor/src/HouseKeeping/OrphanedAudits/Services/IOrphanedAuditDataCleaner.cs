/*
 * Contract for a synchronous, cancellable clean-up pass over orphaned audit data.
 */
using System.Threading;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Services;

public interface IOrphanedAuditDataCleaner
{
    void CleanUp(CancellationToken cancellationToken);
}
