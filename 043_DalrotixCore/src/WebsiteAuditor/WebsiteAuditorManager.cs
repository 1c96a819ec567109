// ReSharper disable All
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Scheduling;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Timer = System.Timers.Timer;

namespace Dalrotix.Core.WebsiteAuditor
{
    /// <summary>
    /// Polls the database for website audit crawls, starts them when capacity and connectivity
    /// allow, and tracks the auditors it starts. A one-shot, one-second timer drives each poll, and
    /// the poll re-arms the timer when it ends, so polls never overlap. Started auditors are kept
    /// in a dictionary keyed by crawl id and guarded by a lock. The auditor's pause, error, finish,
    /// complete, stop, cancel and interrupt events dispose the entry and remove it. Network
    /// availability changes either resync stored statuses or interrupt every auditor, and nothing
    /// is polled until Start is called.
    /// </summary>
    internal class WebsiteAuditorManager : LoggerBase, IDisposable
    {
        private readonly Application _application;
        private readonly IMainDatabaseSession _databaseSession;
        /// <summary>
        /// Dispose cancels this source. Its token is checked at the top of each poll and passed to
        /// the task that starts an audit.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Holds the auditors started by this manager, keyed by crawl id. Iteration, insertion and
        /// removal take _runningWebsiteAuditorsLock, but the single-id lookups in CancelAudit,
        /// PauseAudit and similar methods do not.
        /// </summary>
        private Dictionary<long, WebsiteAuditor> _runningWebsiteAuditors;
        private readonly object _runningWebsiteAuditorsLock = new object();
        private Timer _processTimer;

        /// <summary>
        /// Records the period keys of scheduled crawls already started, so a scheduled crawl starts
        /// only once per period. The set lives only in memory and nothing here removes entries, so
        /// it is empty again after a restart.
        /// </summary>
        private HashSet<string> _scheduledAudits = new HashSet<string>();

        public WebsiteAuditorManager(Application application, IMainDatabaseSession databaseSession, bool autoStart)
        {
            _application = application;
            _databaseSession = databaseSession;

            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            _runningWebsiteAuditors = new Dictionary<long, WebsiteAuditor>();

            // The network handler is attached before the first resync, and the timer is created
            // afterwards but left stopped until Start.
            DetectInternetDisconnect();
            ResyncAuditStatuses(autoStart);

            InitProcessTimer();
        }

        private void DetectInternetDisconnect()
        {
            // On reconnect, statuses are resynced with autoStart true so crawls can be picked up
            // again. On disconnect, running auditors are interrupted and then disposed.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (sender, args) =>
            {
                // if no internet, need to pause any active crawls
                if (args.IsAvailable)
                {
                    ResyncAuditStatuses(true);
                }
                else
                {
                    PauseForConnectDropped();
                }
            };
        }

        private void InitProcessTimer()
        {
            _processTimer = new Timer();

            // With AutoReset false, Elapsed fires once per Start. CheckForNewAudits restarts the
            // timer in its finally block, so the next poll begins one second after the previous
            // one returns, including any sleeps inside it.
            _processTimer.AutoReset = false;
            // The timer stays disabled here. Start() starts it after its delay.
            _processTimer.Enabled = false;
            _processTimer.Interval = 1000;
            _processTimer.Elapsed += ProcessTimerOnElapsed;
        }

        private void ProcessTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            CheckForNewAudits();
        }

        /// <summary>
        /// Runs the steps of one poll in this order: a cheap capacity check, a crawl to resume,
        /// otherwise a new crawl, a capacity check that includes that crawl's threads, an internet
        /// check, the scheduled-period check, and finally the start. The outer catch swallows the
        /// exception raised when cancellation has been requested.
        /// </summary>
        private void CheckForNewAudits()
        {
            WebsiteAuditCrawl websiteAuditCrawl = null;
            try
            {
                // When cancelled, this throws before the inner try is entered, so the finally that
                // restarts the timer is skipped and polling stops for good.
                ThrowIfCancellationRequested();

                try
                {
                    // With no thread count, this only rejects when a start is in progress or the
                    // current load is already full, which avoids running both queries for nothing.
                    if (!CanStartAudit()) return;

                    // first: we want to start an audit if there is one running in the APP SET TO PAUSE, don't do anything with scheduling etc
                    websiteAuditCrawl = FetchNextAuditToResume();

                    // if not, we want to resume a scheduled audit if it is due to be run
                    websiteAuditCrawl = websiteAuditCrawl ?? FetchNextNewAudit();

                    // if there's nothing we can do, go back
                    if (websiteAuditCrawl == null) return;
                    // Example: Processors is 8, one active auditor uses 4 threads and the
                    // candidate wants 4. That gives 4+4=8, which is not below 8, so the crawl
                    // waits for a later poll.
                    if (!CanStartAudit(websiteAuditCrawl.Settings.MaximumNumberThreads)) return;

                    // The sleep also delays the next poll by 15 seconds, because the timer is
                    // restarted only after this method returns.
                    if (!NetworkUtilities.HasInternetConnection(_application))
                    {
                        // wait before trying anything else!
                        Thread.Sleep(15000);
                        return;
                    }

                    if (websiteAuditCrawl.Scheduled)
                    {
                        // Each key ends with the crawl id, so two crawls due in the same period do
                        // not block each other.
                        string dayKey = $"day_{DateTime.Today}_{websiteAuditCrawl.Id}";
                        string weekKey = $"week_{DateTime.Today.GetIso8601WeekOfYear()}_{websiteAuditCrawl.Id}";
                        string monthKey = $"month_{DateTime.Today.Year}_{DateTime.Today.Month}_{websiteAuditCrawl.Id}";

                        // Only Weekly keeps the week key; any other interval stores the month key.
                        // Example: weekly crawl 7 in ISO week 23 stores "week_23_7", and a later
                        // poll in that same week returns at the Contains check.
                        if (websiteAuditCrawl.ScheduledInterval == Interval.Weekly)
                        {
                            // if we're going based on week instead of day, store that key
                            dayKey = weekKey;
                        }
                        else
                        {
                            // otherwise store the month key
                            dayKey = monthKey;
                        }

                        // if we've already run an audit in that period for this crawl, don't run another
                        if (_scheduledAudits.Contains(dayKey)) return;

                        // otherwise, start the audit and make a note
                        _scheduledAudits.Add(dayKey);
                    }

                    // StartAudit returns as soon as its task is queued. The following 15-second
                    // sleep and the _isStarting flag keep a second audit from starting while this
                    // one initializes.
                    StartAudit(websiteAuditCrawl);

                    // don't start the next one too fast
                    Thread.Sleep(15000);
                }
                catch (AggregateException exception)
                {
                    foreach (var ex in exception.AggregateExceptions())
                    {
                        Logger.Fatal(ex, "Checking for new audits Aggregate Exception");
                    }

                    // The crawl is marked errored only if it had already been fetched. Failures in
                    // the capacity check or in the queries are only logged.
                    if (websiteAuditCrawl != null)
                    {
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                        websiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
                        _databaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
                    }
                }
                catch (Exception exception)
                {
                    Logger.Fatal(exception, "Checking for new audits Exception");

                    if (websiteAuditCrawl != null)
                    {
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                        websiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
                        _databaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));
                    }
                }
                finally
                {
                    // Restarting the timer here, whatever happened above, keeps polling going
                    // after errors and after the early returns.
                    _processTimer?.Start();
                }
            }
            catch
            {
                // intentionally left blank
                // whatching the cancellation token
            }
        }

        /// <summary>
        /// Start returns at once. The background task waits 30 seconds, starts the timer and then
        /// raises OnStart, so the first poll runs about 31 seconds after the call.
        /// </summary>
        public void Start()
        {
            Task.Run(() =>
            {
                _application?.Logger?.Debug("Audit Manager Start Waiting");

                Thread.Sleep(30000);

                _application?.Logger?.Debug("Audit Manager Starting");

                _processTimer?.Start();

                _application?.Logger?.Debug("Audit Manager Started");

                OnStart?.Invoke();
            });
        }

        /// <summary>
        /// Stopping disposes the timer and cancels the token, but it does not pause, stop or
        /// dispose any running auditor.
        /// </summary>
        public void Stop()
        {
            Dispose();
        }

        /// <summary>
        /// Each auditor is told about the interruption before it is disposed.
        /// </summary>
        public void PauseForConnectDropped()
        {
            InterruptAll();

            if (_runningWebsiteAuditors != null)
            {
                lock (_runningWebsiteAuditorsLock)
                foreach (var runningWebsiteAuditor in _runningWebsiteAuditors)
                {
                    runningWebsiteAuditor.Value?.Dispose();
                }
            }
        }

        /// <summary>
        /// While a start is in progress this reports true, so the gap between queuing a start and
        /// registering the auditor is not seen as idle. An entry whose status is not in the
        /// inactive list below, including a null entry, counts as running.
        /// </summary>
        public bool IsRunning()
        {
            if (_isStarting) return true;

            if (_runningWebsiteAuditors == null || _runningWebsiteAuditors.Count == 0) return false;

            lock (_runningWebsiteAuditorsLock)
            foreach (var runningWebsiteAuditor in _runningWebsiteAuditors.Values)
            {
                switch (runningWebsiteAuditor?.Status)
                {
                    case WebsiteAuditorStatus.Finished:
                    case WebsiteAuditorStatus.Stopped:
                    case WebsiteAuditorStatus.Cancelled:
                    case WebsiteAuditorStatus.Interrupted:
                    case WebsiteAuditorStatus.Errored:
                    case WebsiteAuditorStatus.None:
                        continue;
                    default:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A maxThreadCount of 0 checks only the current load. With no entries, any license may
        /// start an audit. With any entry present, even an inactive one not yet removed, only an
        /// Admin license passes to the thread count check.
        /// </summary>
        public bool CanStartAudit(int maxThreadCount = 0)
        {
            // Don't crank out another until the current one has finished starting
            if (_isStarting) return false;

            if (_runningWebsiteAuditors == null || _runningWebsiteAuditors.Count == 0) return true;

            if (_application.SubscriptionLicense.Type != SubscriptionLicenseUtils.SubscriptionType.Admin) return false;

            int runningAudits = 0;
            int usedThreadCount = maxThreadCount;
            lock (_runningWebsiteAuditorsLock)
            foreach (var runningWebsiteAuditor in _runningWebsiteAuditors.Values)
            {
                switch (runningWebsiteAuditor?.Status)
                {
                    case WebsiteAuditorStatus.Finished:
                    case WebsiteAuditorStatus.Stopped:
                    case WebsiteAuditorStatus.Cancelled:
                    case WebsiteAuditorStatus.Interrupted:
                    case WebsiteAuditorStatus.Errored:
                    case WebsiteAuditorStatus.None:
                        continue;
                    default:
                        usedThreadCount += runningWebsiteAuditor.WebsiteAuditCrawl.Settings.MaximumNumberThreads;
                        runningAudits++;
                        break;
                }
            }

            // The comparison uses >=, so reaching the processor setting exactly counts as full.
            if (usedThreadCount >= _application.Settings.Processors) return false;

            return true;
        }

        public void StartAudit(WebsiteAuditCrawl websiteAuditCrawl)
        {
            if (websiteAuditCrawl == null || websiteAuditCrawl.Id == 0) return;

            // The Starting status is saved before the task is queued, so the database shows it
            // while the task is still waiting to run.
            websiteAuditCrawl.Status = WebsiteAuditorStatus.Starting;
            _databaseSession.Execute(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));

            try
            {
                // The flag is set before Task.Run, so CanStartAudit and IsRunning see it
                // immediately.
                _isStarting = true;

                // The task is not awaited. The token only stops it from being scheduled once
                // cancellation has been requested, and errors inside the task are handled by its
                // own catch.
                Task.Run(async () =>
                {
                    try
                    {
                        _application.NotifyProcessStarted();

                        // this should hopefully stop problems with the database session wanting to WAL (copy)
                        // no longer have two concurrent main database sessions running (the one in the web UI, and the in the audit manager)
                        // software doesn't close cleanly (when updating) so the database copy might not have happened by the time we get here

                        // so we spit out a copy
                        if (_databaseSession is MainDatabaseSession mainDb)
                        {
                            mainDb.BackupDatabase();
                        }

                        // The crawl's process session backs an audit logger that records only
                        // errors, and both are handed to the auditor.
                        var processSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, default(ToolType));
                        var auditLogger = new AuditLogger(processSession);
                        auditLogger.EnableErrorsOnly();

                        var websiteAuditor = new WebsiteAuditor(websiteAuditCrawl, _application, _application.SubscriptionLicense, _databaseSession, processSession, auditLogger);
                        // Handlers are attached before Start so that events raised during the
                        // start are delivered.
                        websiteAuditor.Initializing += Initializing;
                        websiteAuditor.Paused += Paused;
                        websiteAuditor.Cancelled += Cancelled;
                        websiteAuditor.ConnectionInterrupted += ConnectionInterrupted;
                        websiteAuditor.Started += Started;
                        websiteAuditor.Stopped += Stopped;
                        websiteAuditor.Finished += Finished;
                        websiteAuditor.Complete += Complete;
                        websiteAuditor.Error += Error;
                        websiteAuditor.Start();

                        // An existing entry for the same id is disposed and removed first, so Add
                        // does not throw on a duplicate key.
                        lock (_runningWebsiteAuditorsLock)
                        {
                        // in case it's already there...
                        if (_runningWebsiteAuditors.ContainsKey(websiteAuditCrawl.Id))
                        {
                            _runningWebsiteAuditors[websiteAuditCrawl.Id]?.Dispose();
                            _runningWebsiteAuditors.Remove(websiteAuditCrawl.Id);
                        }

                        _runningWebsiteAuditors.Add(websiteAuditCrawl.Id, websiteAuditor);
                        }

                        _isStarting = false;
                    }
                    catch (Exception exception)
                    {
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                        websiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
                        _databaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

                        Logger.Fatal(exception, "Start Audit Exception for " + websiteAuditCrawl.Url);
                    }
                    finally
                    {
                        // The flag is cleared in finally on success and on failure, otherwise
                        // CanStartAudit would refuse every later start.
                        _isStarting = false;
                    }
                }, _cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _isStarting = false;

                websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                websiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
                _databaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

                Logger.Fatal(exception, "Start Audit Task Exception");
            }
        }

        /// <summary>
        /// Ids that are not registered are ignored here and in the other per-id methods.
        /// </summary>
        public void CancelAudit(long websiteAuditCrawlId)
        {
            if (_runningWebsiteAuditors.ContainsKey(websiteAuditCrawlId))
            {
                _runningWebsiteAuditors[websiteAuditCrawlId]?.Cancel();
            }
        }

        public void PauseAll()
        {
            lock (_runningWebsiteAuditorsLock)
            foreach (var runningWebsiteAuditor in _runningWebsiteAuditors.Values)
            {
                runningWebsiteAuditor?.Pause();
            }
        }

        public void PauseAudit(long websiteAuditCrawlId)
        {
            if (_runningWebsiteAuditors.ContainsKey(websiteAuditCrawlId))
            {
                _runningWebsiteAuditors[websiteAuditCrawlId]?.Pause();
            }
        }

        public void InterruptAll()
        {
            lock (_runningWebsiteAuditorsLock)
            foreach (var runningWebsiteAuditor in _runningWebsiteAuditors.Values)
            {
                runningWebsiteAuditor?.ConnectionInterrupt();
            }
        }

        public void StopAudit(long websiteAuditCrawlId)
        {
            if (_runningWebsiteAuditors.ContainsKey(websiteAuditCrawlId))
            {
                _runningWebsiteAuditors[websiteAuditCrawlId]?.Stop();
            }
        }

        public void StopCurrentAuditProcess(long websiteAuditCrawlId)
        {
            if (_runningWebsiteAuditors.ContainsKey(websiteAuditCrawlId))
            {
                _runningWebsiteAuditors[websiteAuditCrawlId]?.StopProcess();
            }
        }

        public void FinishAudit(long websiteAuditCrawlId)
        {
            if (_runningWebsiteAuditors.ContainsKey(websiteAuditCrawlId))
            {
                _runningWebsiteAuditors[websiteAuditCrawlId]?.Finish();
            }
        }

        /// <summary>
        /// Initializing and Started have no effect, so the auditor stays registered.
        /// </summary>
        private void Initializing(WebsiteAuditCrawl websiteAuditCrawl)
        {
        }

        private void Paused(WebsiteAuditCrawl websiteAuditCrawl)
        {
            DisposeRunningProcessor(websiteAuditCrawl.Id);
        }

        private void Error(WebsiteAuditCrawl websiteAuditCrawl, Exception exception)
        {
            DisposeRunningProcessor(websiteAuditCrawl.Id);
        }

        /// <summary>
        /// Finished, Complete and Stopped pass true so the application is told a report is ready.
        /// Pause, error, cancel and interruption pass false.
        /// </summary>
        private void Finished(WebsiteAuditCrawl websiteAuditCrawl)
        {
            DisposeRunningProcessor(websiteAuditCrawl.Id, true);
        }

        private void Complete(WebsiteAuditCrawl websiteAuditCrawl)
        {
            DisposeRunningProcessor(websiteAuditCrawl.Id, true);
        }

        private void Stopped(WebsiteAuditCrawl websiteAuditCrawl)
        {
            DisposeRunningProcessor(websiteAuditCrawl.Id, true);
        }

        private void Started(WebsiteAuditCrawl websiteAuditCrawl)
        {
        }

        private void Cancelled(WebsiteAuditCrawl websiteAuditCrawl)
        {
            DisposeRunningProcessor(websiteAuditCrawl.Id);
        }

        private void ConnectionInterrupted(WebsiteAuditCrawl websiteAuditCrawl)
        {
            DisposeRunningProcessor(websiteAuditCrawl.Id);
        }

        /// <summary>
        /// This disposes the auditor, notifies the application and removes the entry, all under the
        /// lock. An unknown id does nothing and sends no notification.
        /// </summary>
        private void DisposeRunningProcessor(long websiteAuditCrawlId, bool notifyReportReady = false)
        {
            lock (_runningWebsiteAuditorsLock)
            if (_runningWebsiteAuditors.ContainsKey(websiteAuditCrawlId))
            {
                _runningWebsiteAuditors[websiteAuditCrawlId]?.Dispose();

                _application?.NotifyProcessFinished(notifyReportReady);

                _runningWebsiteAuditors.Remove(websiteAuditCrawlId);
            }
        }

        private WebsiteAuditCrawl FetchNextNewAudit()
        {
            return _databaseSession.Query(new FetchNextNewWebsiteAuditCrawlQuery());
        }

        private WebsiteAuditCrawl FetchNextAuditToResume()
        {
            return _databaseSession.Query(new FetchNextWebsiteAuditCrawlToResumeQuery());
        }

        /// <summary>
        /// Errors are swallowed so that the constructor and the network handler carry on even if
        /// the resync fails.
        /// </summary>
        public void ResyncAuditStatuses(bool autoStart)
        {
            try
            {
                _databaseSession.Execute(new ResyncAuditStatusesCommand(autoStart));
            }
            catch { }
        }

        /// <summary>
        /// Set by StartAudit and cleared when its task ends. CanStartAudit and IsRunning read it.
        /// </summary>
        private bool _isStarting = false;
        /// <summary>
        /// Invoked on the Start task's thread once the timer has been started.
        /// </summary>
        public Action OnStart;

        /// <summary>
        /// When cancellation has been requested this throws OperationCanceledException, which the
        /// outer catch in CheckForNewAudits absorbs.
        /// </summary>
        private void ThrowIfCancellationRequested()
        {
            if (!_cancellationToken.IsCancellationRequested) return;

            _cancellationToken.ThrowIfCancellationRequested();
        }

        public void Dispose()
        {
            try
            {
                // The timer is stopped before the token is cancelled, so no new poll is scheduled
                // while cancellation takes effect. Any exception during disposal is swallowed.
                DisposeProcessTimer();

                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
            }
            catch
            {
                // intentionally left blank
                // whatching the cancellation token
            }
        }

        private void DisposeProcessTimer()
        {
            try
            {
                _processTimer?.Stop();
                _processTimer?.Dispose();
            }
            catch
            {
                // intentionally left blank
                // whatching the cancellation token
            }
        }
    }
}
