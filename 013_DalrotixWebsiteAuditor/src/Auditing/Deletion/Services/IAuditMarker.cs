/*
 * Synchronous, cancellable contract that MarkAuditsForDeletionJob calls to flag audits.
 */
using System.Threading;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

public interface IAuditMarker
{
    void MarkEligibleForDeletion(CancellationToken cancellationToken);
}
