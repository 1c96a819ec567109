/*
 * Base class for long-running processes that hold a license, database sessions, a scheduler and
 * progress statistics. The constructor takes the name from the concrete subclass type, scopes the
 * logger to that type and reads shared configuration. Initialize then obtains the scheduler from
 * the subclass, creates statistics if none are set, records their starting completion and saves
 * them. The progress methods use that scheduler and those statistics, copying the scheduler's
 * total and crawled counts into the statistics. Subclasses supply interruption, cancellation,
 * disposal, progress state and the crawled log.
 */
using System;
using System.Threading;
using Serilog;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Processing
{
    public abstract class Process : IProcess
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Completion the statistics held when Initialize ran. For example, statistics assigned
        /// before initialization at 40 leave 40 here, and fresh statistics leave their default.
        /// </summary>
        public int InitialCompletion { get; set; }

        public SubscriptionLicense License { get; set; }

        public ProcessType ProcessType { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public IProcessScheduler ProcessScheduler { get; set; }

        public bool IsRunning { get; set; }

        public bool IsStarted { get; set; }

        public bool IsFinished { get; set; }

        public bool IsErrored { get; set; }

        public bool IsStopped { get; set; }

        public bool IsCancelled { get; set; }

        public IProcessDatabaseSession ProcessDatabaseSession { get; set; }

        public IMainDatabaseSession MainDatabaseSession { get; set; }

        public ProcessStatistics ProcessStatistics { get; set; }

        public Action<WebsiteAuditor.WebsiteAuditCrawl, string> Log { get; set; }

        public ILogger Logger { get; set; }

        public ILokiLogger LokiLogger { get; set; }

        public DalrotixConfig DalrotixConfig { get; }

        protected Process(string description, ILogger logger)
        {
            this.Name = this.GetType().Name;
            this.Description = description;
            this.Logger = logger.ForContext(this.GetType());

            // Read from a static provider at construction, so that provider must be populated
            // before any subclass is created.
            this.DalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
        }

        internal void LogEvent(WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl, string message)
        {
            // When no handler is assigned, the message is silently dropped.
            this.Log?.Invoke(websiteAuditCrawl, message);
        }

        public void Initialize(
            SubscriptionLicense license,
            IProcessDatabaseSession projectDatabaseSession,
            IMainDatabaseSession mainDatabaseSession,
            CancellationToken cancellationToken,
            int updateTimerInterval)
        {
            this.License = license;
            // Only the process session is required. The main session may be null, which the
            // checkpoint helpers below tolerate.
            this.ProcessDatabaseSession =
                projectDatabaseSession ?? throw new ArgumentNullException(nameof(projectDatabaseSession));
            this.MainDatabaseSession = mainDatabaseSession;
            this.CancellationToken = cancellationToken;

            // Set the process scheduler
            this.ProcessScheduler = this.GetProcessScheduler();
            // A subclass returning null aborts initialization before any statistics are created or
            // saved.
            if (this.ProcessScheduler == null)
            {
                throw new ArgumentNullException(nameof(this.ProcessScheduler));
            }

            // Make sure progress is saved
            if (this.ProcessStatistics == null)
            {
                // Statistics assigned beforehand are kept so their completion carries over.
                // Otherwise fresh ones are built from this process's name and description.
                this.ProcessStatistics =
                    new ProcessStatistics
                    {
                        Name = this.Name,
                        Description = this.Description
                    };
            }

            this.InitialCompletion = this.ProcessStatistics.Completion;

            // Saved at once through an insert-or-update, so a record exists even if the process
            // fails before its first progress update.
            SaveProcessStatistics();
        }

        public ProcessStatistics Progress()
        {
            return this.ProcessStatistics;
        }

        public void UpdateProgressSchedulerIncrements(int total)
        {
            // This total becomes the denominator passed to UpdateCompletion.
            this.ProcessScheduler.TotalUrls = total;
        }

        public void IncrementAndUpdateProgressCounter(object processState = null)
        {
            // Changes no counter itself; it only refreshes the statistics from the scheduler's
            // current counts.
            UpdateProcessStatisticsFromScheduler(processState);
        }

        public void UpdateProcessStatisticsFromScheduler(object processState = null)
        {
            // Without a scheduler, 100 and 0 are used. With one reporting 200 total and 50
            // crawled, UpdateCompletion receives 200 and 50.
            int total = this.ProcessScheduler?.TotalUrls ?? 100;
            int totalCrawled = this.ProcessScheduler?.TotalUrlsCrawled ?? 0;

            // Needs ProcessStatistics to be non-null. The update is not saved to the database
            // here.
            this.ProcessStatistics.UpdateCompletion(total, totalCrawled, processState);
        }

        private void SaveProcessStatistics()
        {
            this.ProcessDatabaseSession.ExecuteCommand(new InsertOrUpdateProcessStatisticsCommand(this.ProcessStatistics));
        }

        public virtual void Stop()
        {
            // Sets only this flag; the other state flags are left unchanged.
            this.IsStopped = true;
        }

        public abstract void Interrupt();

        public abstract void Cancel();

        public abstract void Dispose();

        public abstract object GetProgressState();

        public abstract Crawler.CrawledLog GetCrawledLog();

        public abstract IProcessScheduler GetProcessScheduler();

        protected static IProcessScheduler DefaultProcessScheduler(int total)
        {
            return new ProcessScheduler(total);
        }

        protected void ThrowIfCancellationRequestedRemove()
        {
            // Returns early when no cancellation is pending; otherwise the call below throws
            // OperationCanceledException.
            if (!CancellationToken.IsCancellationRequested)
            {
                return;
            }

            CancellationToken.ThrowIfCancellationRequested();
        }

        protected void ExecuteTruncateWalCheckPoints()
        {
            // Each session is checkpointed only if present, so a null main session is skipped.
            ProcessDatabaseSession?.ExecuteTruncateWalCheckPoint();
            MainDatabaseSession?.ExecuteTruncateWalCheckPoint();
        }

        protected void ExecutePassiveWalCheckPoints()
        {
            ProcessDatabaseSession?.ExecutePassiveWalCheckPoint();
            MainDatabaseSession?.ExecutePassiveWalCheckPoint();
        }
    }
}
