/*
 * Acquires a disposable handle, which may be null, for one crawl id.
 */
using System;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

public interface IAuditWakeLock
{
	IDisposable? Acquire(long websiteAuditCrawlId);
}
