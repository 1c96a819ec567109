/*
 * Contract implemented by CrawlResourceDeleter, which deletes one crawl's row, data directory and
 * archive asynchronously using the caller's database session.
 */
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

public interface ICrawlResourceDeleter
{
    Task DeleteAsync(IMainDatabaseSession session, WebsiteAuditCrawl crawl, CancellationToken cancellationToken = default);
}
