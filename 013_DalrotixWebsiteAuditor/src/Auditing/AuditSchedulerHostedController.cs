/*
 * Exposes the audit scheduler's controls through IAuditBackgroundServiceController by forwarding
 * each call to AuditSchedulerHostedService. Every member opens a fresh service scope, resolves the
 * service from it, calls the matching method, and disposes the scope when the member returns. The
 * class keeps no state between calls besides the scope factory. Whether calls reach one shared
 * scheduler instance therefore depends on how AuditSchedulerHostedService is registered, not on
 * this class. Return values are read from the service before its scope is disposed.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Core.WebsiteAuditor.Observability;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Auditing
{
    public sealed class AuditSchedulerHostedController : IAuditBackgroundServiceController
    {
        /// <summary>
        /// Source of the per-call scopes; the only field, set once in the constructor.
        /// </summary>
        private readonly IServiceScopeFactory _serviceScopeFactory;

        /// <summary>
        /// Not cached: every read opens a scope and asks the service again, so the value reflects
        /// whatever the service reports at that moment.
        /// </summary>
        public int MaximumAvailableThreads => GetMachineAvailableThreads();

        public AuditSchedulerHostedController(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }

        private int GetMachineAvailableThreads()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().MaximumAvailableThreads;
        }

        /// <summary>
        /// Synchronous wrapper that blocks the caller until the async check finishes;
        /// GetAwaiter().GetResult() rethrows the original exception rather than wrapping it in an
        /// AggregateException.
        /// </summary>
        public void CheckForNewAudit()
        {
            CheckForNewAuditAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Because the scope is declared with using var, it is disposed only after the awaited
        /// check completes, which keeps the resolved service alive for the whole check. Passing
        /// CancellationToken.None means the check cannot be cancelled from here.
        /// </summary>
        public async Task CheckForNewAuditAsync()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().CheckForNewAuditsAsync(System.Threading.CancellationToken.None);
        }

        public void StopAudit(long websiteAuditCrawlId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().StopAudit(websiteAuditCrawlId);
        }

        public void StopCurrentAuditProcess(long websiteAuditCrawlId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().StopCurrentAuditProcess(websiteAuditCrawlId);
        }

        public void PauseAudit(long websiteAuditCrawlId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().PauseAudit(websiteAuditCrawlId);
        }

        public void PauseAll()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().PauseAll();
        }

        /// <summary>
        /// Callers cannot supply the service's string argument; a fixed value is passed on every
        /// call.
        /// </summary>
        public void PauseAllAndQueue()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().PauseAllAndQueue("");
        }

        public void FinishAudit(long websiteAuditCrawlId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().FinishAudit(websiteAuditCrawlId);
        }

        /// <summary>
        /// Returns the service's answer unchanged, computed before the scope is disposed.
        /// </summary>
        public bool TerminateIfRunning(long websiteAuditCrawlId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().TerminateIfRunning(websiteAuditCrawlId);
        }

        public void InterruptAll()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().InterruptAll();
        }


        public void CancelAudit(long websiteAuditCrawlId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().CancelAudit(websiteAuditCrawlId);
        }

        /// <summary>
        /// The out reason is filled in by the service. Both thread counts default to 0 when a
        /// caller omits them and are passed through unchanged.
        /// </summary>
        public bool CanStartAudit(out string reason, int websiteAuditCrawlRequiredMaxThreads = 0, int threadsCurrentlyRunning = 0)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().CanStartAudit(out reason, websiteAuditCrawlRequiredMaxThreads, threadsCurrentlyRunning);
        }


        public void RemoveZombieAudit(long websiteAuditCrawlId)
        {
            using var scope = _serviceScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().RemoveZombieAudit(websiteAuditCrawlId);
        }

        public bool IsRunning()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().IsRunning();
        }

        public int CountOfAuditsRunningInProcessor()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().CountOfAuditsRunningInProcessor();
        }

        /// <summary>
        /// The list returned by the service is handed back as is and stays with the caller after
        /// the scope that produced it is disposed.
        /// </summary>
        public IList<long> GetRunningWebsiteAuditCrawlIds()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().GetRunningWebsiteAuditCrawlIds();
        }

        /// <summary>
        /// This member maps to GetRunningProcessorAuditingStatus on the service, not a method of
        /// the same name.
        /// </summary>
        public AuditingStatus GetAuditingStatus()
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return scope.ServiceProvider.GetRequiredService<AuditSchedulerHostedService>().GetRunningProcessorAuditingStatus();
        }
    }
}
