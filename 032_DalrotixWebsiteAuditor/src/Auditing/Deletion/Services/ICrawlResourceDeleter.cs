using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Removes the durable footprint of a single crawl: the database row, the
/// on-disk data directory and the archive objects.
/// </summary>
public interface ICrawlResourceDeleter
{
    /// <summary>
    /// Throws if the row deletion fails. A local folder failure is only logged, while archive
    /// deletion errors propagate.
    /// </summary>
    Task DeleteAsync(
        IMainDatabaseSession session,
        WebsiteAuditCrawl crawl,
        CancellationToken cancellationToken = default);
}
