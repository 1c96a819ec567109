/*
 * Contract for controlling audit crawls that run in the background, each picked out by a long
 * crawl id. It checks for new audits and stops, pauses, finishes, cancels, terminates or removes
 * single crawls, and can pause or interrupt all of them. CanStartAudit reports whether an audit
 * may start and returns the reason through its out parameter; both thread arguments default to
 * zero. Other members report whether it is running, how many audits are running and their crawl
 * ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure
{
    public interface IAuditBackgroundServiceController
    {
        int MaximumAvailableThreads { get; }
        Task CheckForNewAuditAsync();
        void StopAudit(long websiteAuditCrawlId);
        void StopCurrentAuditProcess(long websiteAuditCrawlId);
        void PauseAudit(long websiteAuditCrawlId);
        void PauseAll();
        void PauseAllAndQueue();
        void FinishAudit(long websiteAuditCrawlId);
        void TerminateIfRunning(long websiteAuditCrawlId);
        void RemoveZombieAudit(long websiteAuditCrawlId);
        void InterruptAll();
        void CancelAudit(long websiteAuditCrawlId);
        bool CanStartAudit(out string reason, int websiteAuditCrawlRequiredMaxThreads = 0, int threadsCurrentlyRunning = 0);
        bool IsRunning();
        int CountOfAuditsRunningInProcessor();
        IList<long> GetRunningWebsiteAuditCrawlIds();
    }
}
