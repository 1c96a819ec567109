/*
 * Contract for removing one audit's resources synchronously within a session the caller supplies.
 */
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

public interface IAuditResourceDeleter
{
    void Delete(IMainDatabaseSession session, WebsiteAudit audit);
}
