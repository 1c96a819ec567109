/*
 * Common contract for crawl processes: identity, license and type, lifecycle flags, a logger, a
 * database session, a cancellation token and a scheduler, plus control methods. Initialize wires
 * in the license, sessions, token and an update interval, and must run in the order the processes
 * were added to the processor. Progress and UpdateProcessStatisticsFromScheduler report
 * statistics, while Interrupt, Cancel and Stop end the work.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Processing
{
    public interface IProcess
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        SubscriptionLicense License { get; set; }
        ProcessType ProcessType { get; set; }
        /// <summary>
        /// IsRunning, IsStarted, IsFinished and IsStopped are independent settable flags; the
        /// interface itself does not keep them consistent with each other.
        /// </summary>
        bool IsRunning { get; set; }
        bool IsStarted { get; set; }
        bool IsFinished { get; set; }
        bool IsStopped { get; set; }
        Serilog.ILogger Logger { get; set; }
        IProcessDatabaseSession ProcessDatabaseSession { get; set; }
        CancellationToken CancellationToken { get; set; }
        IProcessScheduler ProcessScheduler { get; set; }
        ProcessStatistics ProcessStatistics { get; set; }
        Action<WebsiteAuditCrawl, string> Log { get; set; }

        /// <summary>
        /// THIS MUST BE CALLED IN THE ORDER THAT THE PROCESSES ARE ADDED INTO PROCESSOR
        /// </summary>
        void Initialize(SubscriptionLicense license, IProcessDatabaseSession projectDatabaseSession, IMainDatabaseSession mainDatabaseSession, CancellationToken cancellationToken, int updateTimerInterval);

        ProcessStatistics Progress();
        CrawledLog GetCrawledLog();

        void IncrementAndUpdateProgressCounter(object? processState = null);
        void UpdateProcessStatisticsFromScheduler(object? processState = null);
        void Interrupt();
        void Cancel();
        void Stop();
        void Dispose();
        IProcessScheduler GetProcessScheduler();
    }
}
