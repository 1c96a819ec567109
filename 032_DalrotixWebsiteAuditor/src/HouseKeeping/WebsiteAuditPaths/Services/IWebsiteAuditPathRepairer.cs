/*
 * A single repair operation, Repair, that takes a cancellation token.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Services
{
    public interface IWebsiteAuditPathRepairer
    {
        void Repair(CancellationToken cancellationToken);
    }
}
