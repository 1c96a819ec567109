/*
 * Contract for a synchronous, cancellable repair pass over website audit paths.
 */
using System.Threading;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services;

public interface IWebsiteAuditPathRepairer
{
    void Repair(CancellationToken cancellationToken);
}
