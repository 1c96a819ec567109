using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Archive;

/// <summary>
/// Best-effort deletion surface for pre-COMG legacy AWS crawl archives. Cleanup is fire-and-forget from
/// audit deletion (<c>AuditStatusController.DeleteAudit</c>); implementations must never surface failures
/// to the caller.
/// </summary>
public interface ILegacyAwsArchiveDeleter
{
	/// <summary>
	/// Returns a ValueTask, which may be awaited at most once, so callers must not await the same
	/// result twice.
	/// </summary>
	ValueTask DeleteCrawlArchiveAsync(WebsiteAuditCrawl crawl, CancellationToken cancellationToken = default);
}
