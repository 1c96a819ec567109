using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Removes the durable footprint of a website audit (rows and data directory).
/// </summary>
public interface IAuditResourceDeleter
{
    /// <summary>
    /// Database failures are rethrown after tagging; directory failures are only logged.
    /// </summary>
    void Delete(IMainDatabaseSession session, WebsiteAudit audit);
}
