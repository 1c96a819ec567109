/*
 * Contract for controlling audit runs identified by a long crawl id: checking for new audits,
 * stopping, pausing, finishing, cancelling, terminating and removing single runs, pausing and
 * interrupting all runs, and listing running ids. CanStartAudit returns a bool with a nullable
 * reason, and both of its thread-count arguments default to 0.
 */
#nullable enable

using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

public interface IAuditBackgroundServiceController
{
	int MaximumAvailableThreads { get; }
	public Task CheckForNewAuditAsync();
	public void StopAudit(long websiteAuditCrawlId);
	public void StopCurrentAuditProcess(long websiteAuditCrawlId);
	public void PauseAudit(long websiteAuditCrawlId);
	public void PauseAll();
	public void PauseAllAndQueue();
	public void FinishAudit(long websiteAuditCrawlId);
	public bool TerminateIfRunning(long websiteAuditCrawlId);
	public void RemoveZombieAudit(long websiteAuditCrawlId);
	public void InterruptAll();
	public void CancelAudit(long websiteAuditCrawlId);
	public bool CanStartAudit(out string? reason, int websiteAuditCrawlRequiredMaxThreads = 0, int threadsCurrentlyRunning = 0);
	public bool IsRunning();
	public int CountOfAuditsRunningInProcessor();
	public IList<long> GetRunningWebsiteAuditCrawlIds();
}
