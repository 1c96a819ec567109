/*
 * Contract for an asynchronous deletion pass that ProcessAuditDeletionsJob awaits.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

public interface IAuditDeletionProcessor
{
    Task ProcessAsync(CancellationToken cancellationToken);
}
