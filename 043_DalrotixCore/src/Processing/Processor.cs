/*
 * Runs one website audit crawl as an ordered list of processes on a background task, saving each
 * status change of the crawl and its parent audit to the main database and raising callback
 * delegates for the host. Start marks the run as running, then on the thread pool calls
 * OnInitialize, adds and initializes processes (restoring saved statistics), starts a notification
 * timer and runs each process in turn, rechecking the stored status before each one. Control calls
 * such as Cancel, Pause, Stop, Finish and ConnectionInterrupt set flags and save a requested
 * status; the run's teardown reads the status it ends with to pick the final status, callback and
 * telemetry outcome. A deletion request and the end of the run each count as one step, and the
 * crawl is marked for deletion only after both. Statistics are gathered from the processes on a
 * ten second timer that re-arms itself, and again during teardown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Serilog;
using Serilog.Context;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.RateLimiting;
using Dalrotix.Core.Monitoring;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Json;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.Core.Processing
{
    /// <summary>
    /// Base for a concrete audit run: subclasses supply the processes through AddProcesses, assign
    /// WebsiteAudit, CrawledLog and CookieInfoJar, and hook into the run through OnInitialize,
    /// OnStart, OnFinish and OnComplete. Public members may be called from other threads while the
    /// run's task is working, so the shared run-end state sits behind its own lock.
    /// </summary>
    public abstract class Processor : IProcessor, IDisposable
    {
        /// <summary>
        /// Also passed as the key to ShouldLogRepeated, so repeats of this timer failure can be
        /// suppressed and counted rather than logged every ten seconds.
        /// </summary>
        internal const string UpdateNotificationsFailedTemplate = "Audit Action: Error updating notifications for {WebsiteAuditCrawlId}";
        /// <summary>
        /// Also the key for ShouldLogRepeated; GetJobProcessStatistics is called on every timer
        /// tick, so without the key a lasting failure would log on each tick.
        /// </summary>
        internal const string GetProcessStatisticsFailedTemplate = "Audit Action: Error getting process statistics for {WebsiteAuditCrawlId}";

        /// <summary>
        /// Guards _previouslyProcessed and _rateLimitRecovery, which the timer thread, the run's
        /// task and PublishRateLimitRecovery can all touch.
        /// </summary>
        private readonly Lock _sync = new();
        /// <summary>
        /// Milliseconds between notification ticks (10000), also handed to each process and used as
        /// the divisor when turning a processed delta into a per-minute rate.
        /// </summary>
        private readonly int _updateTimerInterval;
        /// <summary>
        /// Tracks repeated failures by template and exception so only some are written; the
        /// suppressed counts are flushed once when the run's teardown ends.
        /// </summary>
        private readonly RepeatedEventLog _repeatedEvents = new();
        /// <summary>
        /// Guards both _countsWritten and _repeatedEvents, so a flush and a late failure cannot
        /// interleave.
        /// </summary>
        private readonly Lock _countsLock = new();

        // Held while a pause is queued and while the run decides whether it ended paused,
        // so both check and write the status under it. Waiting for it is logged every
        // PauseTeardownWaitLogInterval.
        protected Lock PauseTeardownLock { get; } = new();
        /// <summary>
        /// Length of each TryEnter attempt in TryMarkPaused; one warning is logged per attempt that
        /// times out.
        /// </summary>
        internal TimeSpan PauseTeardownWaitLogInterval { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Set once the suppressed counts are flushed; from then on ShouldLogRepeated returns true,
        /// so every later failure is logged in full.
        /// </summary>
        private bool _countsWritten;
        /// <summary>
        /// One-shot timer: AutoReset is false and the handler starts it again, so ticks never
        /// overlap. Null before InitializeTimers and after StopAndDisposeProcessTimers.
        /// </summary>
        private System.Timers.Timer _updateNotificationTimer;

        /// <summary>
        /// Sum of Processed across processes at the previous GetJobProcessStatistics call; the
        /// baseline for the per-minute rate.
        /// </summary>
        private int _previouslyProcessed;

        /// <summary>
        /// Last message passed to AddLogMessage, reported as the Log field of each statistics
        /// snapshot.
        /// </summary>
        private string _log;
        /// <summary>
        /// Latest rate-limit snapshot; PublishRateLimitRecovery replaces it only with one whose
        /// revision is not older.
        /// </summary>
        private RateLimitRecoverySnapshot _rateLimitRecovery;

        /// <summary>
        /// The audit telemetry operation while the run's task is alive, so GetJobProcessStatistics
        /// can report crawl progress to it; cleared at the end of teardown.
        /// </summary>
        private OperationTelemetry.Operation _desktopOperation;

        /// <summary>
        /// Completes once the run has ended, and for a deletion only after the crawl has been
        /// marked. RunContinuationsAsynchronously keeps awaiting code from running inline on the
        /// thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource _runEnded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Guards _runState, _deleteWhenRunEnds and _deletionStepsDone so CancelForDeletion and the
        /// run's end agree on who does which deletion step.
        /// </summary>
        private readonly Lock _runEndLock = new();
        private RunState _runState = RunState.NotStarted;
        /// <summary>
        /// Set by CancelForDeletion while the run is Running or Ending; read by teardown and by
        /// EndRun.
        /// </summary>
        private bool _deleteWhenRunEnds;
        /// <summary>
        /// Counts the two deletion steps, one from CancelForDeletion and one from EndRun; whichever
        /// brings it to 2 marks the crawl.
        /// </summary>
        private int _deletionStepsDone;

        /// <summary>
        /// Only stores dependencies and builds the cancellation source; no database work happens
        /// until Start.
        /// </summary>
        protected Processor(WebsiteAuditCrawl websiteAuditCrawl, DalrotixConfig dalrotixConfig, SubscriptionLicense license, IMainDatabaseSession mainDatabaseSession, IProcessDatabaseSession processDatabaseSession, ILogger logger, Settings settings = null)
        {
            // Tags every log event from this instance with the concrete subclass type.
            Logger = logger.ForContext(GetType());

            Logger.Information("Audit Action: Setting up website audit process");

            DalrotixConfig = dalrotixConfig;

            Name = GetType().Name;
            License = license;
            WebsiteAuditCrawl = websiteAuditCrawl;
            Processes = new List<IProcess>();

            // The token goes to Task.Run in Start and to each process in InitialiseProcess, so
            // cancelling this source reaches both.
            CancellationTokenSource = new CancellationTokenSource();
            CancellationToken = CancellationTokenSource.Token;

            MainDatabaseSession = mainDatabaseSession;
            ProcessDatabaseSession = processDatabaseSession;

            // Ten seconds, giving 10000 milliseconds.
            _updateTimerInterval = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

            // Falls back to the shared settings when none are passed in.
            Settings = settings ?? StaticServiceProvider.Common.SettingsHelper.Settings;
        }

        // Starts the work on the thread pool and returns straight away. RunEnded completes
        // once the run has ended.
        public void Start()
        {
            Logger.Information("Audit Action: Started");

            // Cleared so IsAuditRunning does not refuse the processes of a restarted run.
            IsStopped = false;

            using (_runEndLock.EnterScope())
            {
                // Set before the task is queued, so a CancelForDeletion arriving at once still
                // sees a live run and cancels it.
                _runState = RunState.Running;
            }

            // The run is detached and must not inherit the caller's async context.
            using var flowSuppression = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
            // If the token is already cancelled before the task starts, Task.Run skips the body,
            // yet the continuation below still calls EndRun, so RunEnded completes in that case
            // too.
            Task.Run(() =>
            {
                // Every log event written on this task carries the crawl id.
                using var _ = LogContext.PushProperty("WebsiteAuditCrawlId", WebsiteAuditCrawl.Id);
                // The wake lock is optional; when it is null the using simply has nothing to
                // release.
                using var __ = WakeLock?.Acquire(WebsiteAuditCrawl.Id);

                var telemetryStore = new OperationTelemetryContextStore(MainDatabaseSession, Logger);
                // A new telemetry attempt is recorded on top of any persisted context for this
                // crawl before the operation starts, so resumed runs continue the same telemetry
                // context.
                var operationContext = OperationContext.FromPersisted(
                    WebsiteAuditCrawl.Uuid,
                    telemetryStore.Read(WebsiteAuditCrawl.Uuid),
                    telemetryStore.BeginAttempt(WebsiteAuditCrawl.Uuid));

                using var operation = OperationTelemetry.Start(
                    "audit",
                    Logger,
                    WebsiteAuditCrawl.Uuid,
                    context: operationContext,
                    websiteAuditCrawlId: WebsiteAuditCrawl.Id);

                // Kept in a field so GetJobProcessStatistics, called from the timer as well, can
                // report progress to it.
                _desktopOperation = operation;
                operation?.Progress(WebsiteAuditCrawl.NumberOfAuditedUrls, WebsiteAuditCrawl.NumberOfQueuedUrls);

                try
                {
                    // OnInitialize or any later step may save Errored, so the status is rechecked
                    // before each stage and later stages are skipped.
                    OnInitialize();

                    if (WebsiteAuditCrawl.Status != WebsiteAuditorStatus.Errored)
                    {
                        InitialiseProcesses();
                        if (WebsiteAuditCrawl.Status != WebsiteAuditorStatus.Errored)
                        {
                            // The timer is built here but only started by StartProcesses.
                            InitializeTimers();
                        }
                        if (WebsiteAuditCrawl.Status != WebsiteAuditorStatus.Errored)
                        {
                            StartProcesses();
                        }
                    }
                    else
                    {
                        Logger.Warning("Skipping process initialization due to errored status: {Status} for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Status, WebsiteAuditCrawl.Id);
                    }
                }
                catch (OperationCanceledException)
                {
                    operation?.Finish("cancelled");
                    Logger.Information("Operation was cancelled");
                }
                catch (ObjectDisposedException)
                {
                    operation?.Finish("interrupted");
                }
                catch (Exception ex)
                {
                    // FireFatalErrorEvent saves Errored again and then raises the Error callback,
                    // so the host sees the status already stored.
                    operation?.Finish("error");
                    Logger.Error(ex, "Audit Action: Error in Processor for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                    SaveJobStatus(WebsiteAuditorStatus.Errored);
                    AddLogMessage(WebsiteAuditCrawl, "A Fatal Error Occurred");
                    FireFatalErrorEvent(ex);
                }
                finally
                {
                    try
                    {
                        // Set first so IsAuditRunning refuses any further process work while
                        // teardown runs.
                        IsStopped = true;

                        bool deleteAfterRun;
                        // From here CancelForDeletion no longer calls Cancel, since the run is
                        // already stopping; the snapshot taken here decides this teardown's
                        // branch, and EndRun rereads the flag in case deletion is asked for later.
                        using (_runEndLock.EnterScope())
                        {
                            _runState = RunState.Ending;
                            deleteAfterRun = _deleteWhenRunEnds;
                        }

                        // Stopping the timer here keeps it from scheduling further ticks during
                        // teardown.
                        StopAndDisposeProcessTimers();

                        // Saves the statistics as they stand before the final status is chosen, so
                        // the branches below start from persisted numbers.
                        UpdateAndSaveCurrentJobProcessStatistics();

                        // The branches are checked in order, so a deletion wins over a pending
                        // pause, and a pause over a stored interruption. A status none of them
                        // matches, such as Errored or Queued, gets no status write here.
                        if (deleteAfterRun)
                        {
                            // The crawl is being deleted; it is only marked as cancel requested.
                            Logger.Information("Audit Action: Cancel Requested for deletion");
                            SaveJobStatus(WebsiteAuditorStatus.CancelRequested);
                            AddLogMessage(WebsiteAuditCrawl, "Cancelled");

                            UpdateAndSaveCurrentJobProcessStatistics();
                        }
                        else if (TryMarkPaused())
                        {
                            Paused?.Invoke(WebsiteAuditCrawl);
                            AddLogMessage(WebsiteAuditCrawl, "Paused");

                            UpdateAndSaveCurrentJobProcessStatistics();
                        }
                        else if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.ConnectionInterrupted)
                        {
                            Logger.Information("Audit Action: Connection Interrupted");

                            SaveJobStatus(WebsiteAuditorStatus.ConnectionInterrupted);
                            AddLogMessage(WebsiteAuditCrawl, "Interrupted");
                            ConnectionInterrupted?.Invoke(WebsiteAuditCrawl);

                            UpdateAndSaveCurrentJobProcessStatistics();
                        }
                        else if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.CancelRequested)
                        {
                            Logger.Information("Audit Action: Cancel Requested");
                            SaveJobStatus(WebsiteAuditorStatus.Cancelled);
                            Cancelled?.Invoke(WebsiteAuditCrawl);

                            AddLogMessage(WebsiteAuditCrawl, "Cancelled");
                            UpdateAndSaveCurrentJobProcessStatistics();
                        }
                        else if (WebsiteAuditCrawl.Status is WebsiteAuditorStatus.StopRequested or WebsiteAuditorStatus.Stopped)
                        {
                            Logger.Information(WebsiteAuditCrawl.Status == WebsiteAuditorStatus.StopRequested
                                ? "Audit Action: Stop Requested"
                                : "Audit Action: Stopped");

                            SaveJobStatus(WebsiteAuditorStatus.Stopped);
                            AddLogMessage(WebsiteAuditCrawl, "Stopped");
                            Stopped?.Invoke(WebsiteAuditCrawl);

                            UpdateAndSaveCurrentJobProcessStatistics();
                            OnFinish();
                        }
                        else if (WebsiteAuditCrawl.Status is WebsiteAuditorStatus.Running or WebsiteAuditorStatus.Finished)
                        {
                            Logger.Information("Audit Action: Finished");

                            OnFinish();

                            SaveJobStatus(WebsiteAuditorStatus.Finished);
                            AddLogMessage(WebsiteAuditCrawl, "Finished");

                            UpdateAndSaveCurrentJobProcessStatistics();
                            Finished?.Invoke(WebsiteAuditCrawl);
                        }

                        // Runs for every branch, including a status that matched none of them.
                        CleanUpMemory();
                        InvokeUpdateJobProgressUpdate();
                        OnComplete();

                        // The deletion arm sits after Errored and Finished, so those two keep
                        // their own outcome. A deleted crawl saved as CancelRequested matches no
                        // named arm and reports "cancelled"; a crawl left Queued by PauseAndQueue
                        // reports "interrupted".
                        operation?.Finish(WebsiteAuditCrawl.Status switch
                        {
                            WebsiteAuditorStatus.Errored => "error",
                            WebsiteAuditorStatus.Finished => "success",
                            _ when deleteAfterRun => "cancelled",
                            WebsiteAuditorStatus.Cancelled => "cancelled",
                            WebsiteAuditorStatus.Paused => "paused",
                            _ => "interrupted",
                        });
                    }
                    catch (Exception ex)
                    {
                        // A teardown failure is kept in RunFault and rethrown, which faults the
                        // task; the continuation still runs EndRun because it has no continuation
                        // options.
                        RunFault = ex;
                        operation?.Finish("error");
                        throw;
                    }
                    finally
                    {
                        _desktopOperation = null;
                        // Flushes the suppressed failure counts; after this ShouldLogRepeated logs
                        // every failure.
                        LogRepeatedEventCounts();
                    }
                }
            }, CancellationToken)
                // Whatever happened above, the run has ended.
                .ContinueWith(_ => EndRun(), TaskScheduler.Default);
        }

        // Runs once the work has finished and has also persisted its last statistics, so the
        // deleter starts its own step only after the work has let go of the data.
        private void EndRun()
        {
            bool deleteAfterRun;
            using (_runEndLock.EnterScope())
            {
                // Once Ended, CancelForDeletion returns false, so no deletion step can be counted
                // after this point.
                _runState = RunState.Ended;
                deleteAfterRun = _deleteWhenRunEnds;
            }

            // When deletion was requested, RunEnded waits for both steps; EndRun's step is always
            // the last because CancelForDeletion counts its own before returning.
            if (deleteAfterRun)
            {
                FinishDeletionStep();
                return;
            }

            _runEnded.TrySetResult();
        }

        /// <summary>
        /// Either caller may run first; for example CancelForDeletion while Running brings the
        /// count to 1, and EndRun later brings it to 2 and marks the crawl.
        /// </summary>
        private void FinishDeletionStep()
        {
            bool allStepsDone;
            using (_runEndLock.EnterScope())
            {
                // Incremented under the lock so exactly one caller sees 2.
                allStepsDone = ++_deletionStepsDone == 2;
            }

            if (allStepsDone)
            {
                MarkCrawlDeleteRequested();
                _runEnded.TrySetResult();
            }
        }

        /// <summary>
        /// Saves DeleteRequested straight through a status command instead of SaveJobStatus, so no
        /// status callback is raised and the parent audit's LatestStatus is left alone.
        /// </summary>
        private void MarkCrawlDeleteRequested()
        {
            try
            {
                WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                WebsiteAuditCrawl.Status = WebsiteAuditorStatus.DeleteRequested;
                MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(WebsiteAuditCrawl));

                // Recounts the parent audit's totals now that this crawl is marked for deletion.
                MainDatabaseSession.ExecuteCommand(new ResyncWebsiteAuditCountsCommand(WebsiteAuditCrawl.WebsiteAuditId, Logger));

                Logger.Information("Audit Action: Marked {WebsiteAuditCrawlId} for deletion after its run ended", WebsiteAuditCrawl.Id);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so RunEnded still completes afterwards.
                Logger.Information(ex, "Audit Action: Error marking {WebsiteAuditCrawlId} for deletion after its run ended", WebsiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Returns false if the run has not ended within the timeout; only TrySetResult is ever
        /// called on the source here, so the wait does not throw for a faulted run.
        /// </summary>
        public bool WaitForRunToEnd(TimeSpan timeout) => _runEnded.Task.Wait(timeout);

        public Task RunEnded => _runEnded.Task;

        /// <summary>
        /// Null unless the teardown itself threw.
        /// </summary>
        public Exception RunFault { get; private set; }

        /// <summary>
        /// Saves CancelRequested rather than Cancelled; teardown turns it into Cancelled once the
        /// work has stopped.
        /// </summary>
        public virtual void Cancel()
        {
            Logger.Information("Audit Action: Cancel was called");

            IsStopped = true;
            // Both flags make IsAuditRunning refuse any process not yet started.
            IsCancelled = true;

            SaveJobStatus(WebsiteAuditorStatus.CancelRequested);
            AddLogMessage(WebsiteAuditCrawl, "Cancelling");
            CancelProcesses();
        }

        /// <summary>
        /// Returns false when there is no run to stop (never started or already ended) and true
        /// otherwise. A second call returns true without counting another step, so the count can
        /// only reach 2 once.
        /// </summary>
        public bool CancelForDeletion()
        {
            bool shouldCancel;
            using (_runEndLock.EnterScope())
            {
                var runState = _runState;
                // NotStarted and Ended mean no run will call EndRun for this request, so no
                // deletion step is taken.
                if (runState == RunState.NotStarted || runState == RunState.Ended)
                {
                    return false;
                }

                if (_deleteWhenRunEnds)
                {
                    return true;
                }

                _deleteWhenRunEnds = true;
                // While Ending the work is already winding down, so only the step is counted.
                shouldCancel = _runState == RunState.Running;
            }

            if (shouldCancel)
            {
                try
                {
                    // Cancel saves a status and talks to processes; a failure there is logged so
                    // the token below is still cancelled and the step still counted.
                    Cancel();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Audit Action: Error cancelling {WebsiteAuditCrawlId} before deleting it", WebsiteAuditCrawl.Id);
                }

                try
                {
                    // Cancelling the source reaches every process given its token; a source that
                    // was already disposed throws ObjectDisposedException, which is ignored.
                    CancellationTokenSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Already disposed.
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Audit Action: Error stopping the work of {WebsiteAuditCrawlId} before deleting it", WebsiteAuditCrawl.Id);
                }
            }

            // Counted after the flag is set and outside the lock, so EndRun's step may already
            // have run; whichever comes second marks the crawl.
            FinishDeletionStep();
            return true;
        }

        /// <summary>
        /// The status is marked first so the processes see a pause, not a plain cancel, when they
        /// stop.
        /// </summary>
        public virtual void Pause()
        {
            Logger.Information("Audit Action: Pause was called");

            MarkPauseRequested();
            CancelProcesses();
        }

        /// <summary>
        /// Sets IsStopped even when the status is left alone, so a pause request on a finished or
        /// already pausing crawl still blocks further process work.
        /// </summary>
        protected void MarkPauseRequested()
        {
            IsStopped = true;

            if (WebsiteAuditCrawl.Status
                is WebsiteAuditorStatus.PauseRequested
                or WebsiteAuditorStatus.Paused
                or WebsiteAuditorStatus.Finished
                or WebsiteAuditorStatus.Stopped
                or WebsiteAuditorStatus.Cancelled
                or WebsiteAuditorStatus.Errored)
            {
                return;
            }

            // Set in memory before the save so the teardown sees PauseRequested even when the save
            // below fails.
            WebsiteAuditCrawl.Status = WebsiteAuditorStatus.PauseRequested;

            try
            {
                SaveJobStatus(WebsiteAuditorStatus.PauseRequested);
                AddLogMessage(WebsiteAuditCrawl, "Pausing");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Audit Action: Error saving the pausing status for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }
        }

        // Returns true if this crawl was paused and queued.
        public bool PauseAndQueue(string reasonForQueued)
        {
            // Also held while the run tears down, so no pause starts while a crawl is halfway.
            using var _ = PauseTeardownLock.EnterScope();

            // Runs inside the lock, so the teardown's TryMarkPaused cannot read the status between
            // Pause writing PauseRequested and the switch to Queued.
            Pause();

            if (WebsiteAuditCrawl.Status != WebsiteAuditorStatus.PauseRequested)
            {
                return false;
            }

            WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
            WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
            WebsiteAuditCrawl.ReasonForQueued = reasonForQueued;
            return true;
        }

        // Waits for PauseTeardownLock so the paused status is not written while a pause is being
        // queued, and logs every PauseTeardownWaitLogInterval while it waits.
        internal bool TryMarkPaused()
        {
            // Raw timestamps give the waited time, reported rounded to one decimal place of
            // seconds.
            var waitStarted = Stopwatch.GetTimestamp();
            var waitLogged = false;

            // Each failed attempt logs once; for example with the default one minute interval, a
            // three and a half minute wait logs three warnings.
            while (!PauseTeardownLock.TryEnter(PauseTeardownWaitLogInterval))
            {
                waitLogged = true;
                Logger.Warning("Audit Action: Still waiting for the pause to finish tearing down after {WaitedSeconds}s for {WebsiteAuditCrawlId}",
                    Math.Round(Stopwatch.GetElapsedTime(waitStarted).TotalSeconds, 1),
                    WebsiteAuditCrawl.Id);
            }

            try
            {
                if (waitLogged)
                {
                    Logger.Information("Audit Action: The pause finished tearing down after {WaitedSeconds}s for {WebsiteAuditCrawlId}",
                        Math.Round(Stopwatch.GetElapsedTime(waitStarted).TotalSeconds, 1),
                        WebsiteAuditCrawl.Id);
                }

                if (WebsiteAuditCrawl.Status != WebsiteAuditorStatus.PauseRequested)
                {
                    return false;
                }

                Logger.Information("Audit Action: Paused");
                SaveJobStatus(WebsiteAuditorStatus.Paused);
                return true;
            }
            finally
            {
                // Released in finally because TryEnter succeeded on this thread, so every return
                // path must exit.
                PauseTeardownLock.Exit();
            }
        }

        /// <summary>
        /// Also called by StartProcesses when the stored status shows an interruption after the
        /// processes have run.
        /// </summary>
        public virtual void ConnectionInterrupt()
        {
            Logger.Information("Audit Action: ConnectionInterrupt was called");

            IsStopped = true;

            // Processes are interrupted before the status changes, so they stop before the
            // interruption is saved.
            InterruptProcesses();

            WebsiteAuditCrawl.Status = WebsiteAuditorStatus.ConnectionInterrupted;

            SaveJobStatus(WebsiteAuditorStatus.ConnectionInterrupted);
            AddLogMessage(WebsiteAuditCrawl, "Interrupted");
            CancelProcesses();
        }

        /// <summary>
        /// Saves StopRequested; teardown turns it into Stopped and runs OnFinish.
        /// </summary>
        public virtual void Stop()
        {
            Logger.Information("Audit Action: Stop was called");

            IsStopped = true;

            SaveJobStatus(WebsiteAuditorStatus.StopRequested);
            AddLogMessage(WebsiteAuditCrawl, "Stopping");
            StopProcesses();
        }

        /// <summary>
        /// Saves Finished at once; teardown then matches Finished, runs OnFinish and saves Finished
        /// again.
        /// </summary>
        public virtual void Finish()
        {
            Logger.Information("Audit Action: Finish was called");

            IsStopped = true;

            SaveJobStatus(WebsiteAuditorStatus.Finished);
            AddLogMessage(WebsiteAuditCrawl, "Finishing");
            StopProcesses();
        }

        /// <summary>
        /// Stops only the first non-report process that is started or running, leaving the audit
        /// itself going.
        /// </summary>
        public virtual void StopProcess()
        {
            Logger.Information("Audit Action: StopProcess was called");

            AddLogMessage(WebsiteAuditCrawl, "Stopping Process");
            StopCurrentProcess();
        }

        /// <summary>
        /// No exception handling here, so one failing process stops the loop and the exception
        /// reaches ConnectionInterrupt's caller.
        /// </summary>
        private void InterruptProcesses()
        {
            foreach (var process in Processes)
            {
                process.Interrupt();
            }
        }

        /// <summary>
        /// Only inline processes are cancelled; others are left alone. A failure on one process is
        /// logged and the loop goes on to the next.
        /// </summary>
        protected void CancelProcesses()
        {
            Logger.Information("Audit Action: CancelProcesses was called");

            IsCancelled = true;

            foreach (var process in Processes)
            {
                try
                {
                    if (process is IInlineProcess inlineProcess)
                    {
                        if (inlineProcess.IsStopped || inlineProcess.IsFinished)
                        {
                            continue;
                        }
                        // A process that has not started is not cancelled, but is still logged as
                        // cancelled below.
                        if (inlineProcess.IsStarted || process.IsRunning)
                        {
                            inlineProcess.Cancel();
                        }
                        Logger.Information("Cancelled inline process: {ProcessName}", process.Name);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Audit Action: Error cancelling {ProcessName} process for {WebsiteAuditCrawlId}", process.Name, WebsiteAuditCrawl.Id);
                }
            }

            DisposeCancellationToken();
        }

        /// <summary>
        /// Report processes are skipped, as are finished or stopped ones; a failure on one process
        /// is logged and the rest are still stopped.
        /// </summary>
        private void StopProcesses()
        {
            Logger.Information("Stopping {ProcessCount} processes", Processes.Count);

            foreach (var process in Processes)
            {
                try
                {
                    if (process.ProcessType == ProcessType.Report)
                    {
                        continue;
                    }
                    if (process.IsFinished || process.IsStopped)
                    {
                        continue;
                    }
                    if (process.IsStarted || process.IsRunning)
                    {
                        process.Stop();
                    }
                    Logger.Information("Cancelling process: {ProcessName}", process.Name);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Audit Action: Error stopping {ProcessName} process for {WebsiteAuditCrawlId}", process.Name, WebsiteAuditCrawl.Id);
                }
            }
        }

        /// <summary>
        /// Returns after the first match, so at most one process is stopped per call.
        /// </summary>
        private void StopCurrentProcess()
        {
            Logger.Information("Looking for current running process among {ProcessCount} processes", Processes.Count);

            // Stays "unknown" in the error log if the failure came before a running process was
            // found.
            var currentProcess = "unknown";

            foreach (var process in Processes)
            {
                try
                {
                    if (process.ProcessType == ProcessType.Report)
                    {
                        Logger.Information("Skipping report process: {ProcessName}", process.Name);
                        continue;
                    }

                    if (process.IsStopped || process.IsFinished)
                    {
                        Logger.Information("Process {ProcessName} already stopped or finished", process.Name);
                        continue;
                    }

                    if (process.IsStarted || process.IsRunning)
                    {
                        currentProcess = process.Name;

                        Logger.Information("Audit Action: Stopping {Name} process", currentProcess);

                        process.Stop();

                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Audit Action: Error stopping {Name} process", currentProcess);
                }
            }
        }

        /// <summary>
        /// Also called from Start's catch, after the Errored status has already been saved there.
        /// </summary>
        protected void FireFatalErrorEvent(Exception exception)
        {
            Logger.Debug(exception, "Fatal error occurred, setting status to errored for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);

            // Save the status first so it's set before firing events
            SaveJobStatus(WebsiteAuditorStatus.Errored);

            // Then fire the event
            Error?.Invoke(WebsiteAuditCrawl, exception);
        }

        /// <summary>
        /// AutoReset is false so the next tick is only scheduled when the handler restarts the
        /// timer after finishing.
        /// </summary>
        private void InitializeTimers()
        {
            _updateNotificationTimer = new System.Timers.Timer
            {
                Interval = _updateTimerInterval,
                AutoReset = false
            };

            _updateNotificationTimer.Elapsed += UpdateNotificationTimerOnElapsed;
        }

        /// <summary>
        /// Restores each process's statistics from the crawl's saved JSON so a resumed crawl keeps
        /// its progress. Does nothing when no statistics were saved or they fail to deserialize.
        /// </summary>
        public void InitializeExistingProcessStatistics()
        {
            if (string.IsNullOrEmpty(WebsiteAuditCrawl.SerializedJobProcessStatistics))
            {
                return;
            }

            WebsiteAuditCrawl.State = JsonHelper.Deserialize<WebsiteAuditorProcessStatistics>(WebsiteAuditCrawl.SerializedJobProcessStatistics.AsMemory());

            if (WebsiteAuditCrawl.State == null)
            {
                Logger.Warning("Failed to deserialize process statistics for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                return;
            }

            dynamic statistics = WebsiteAuditCrawl.State;

            if (statistics == null)
            {
                Logger.Warning("Deserialized statistics are null for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                return;
            }

            foreach (var process in Processes)
            {
                try
                {
                    // Each process searches the saved list for the first entry with its name;
                    // entries of another type are skipped with a warning.
                    var statisticsList = (IEnumerable<dynamic>)statistics.ProcessStatistics;

                    foreach (var statistic in statisticsList)
                    {
                        try
                        {
                            // Names are compared as strings, so case and spelling must match
                            // exactly.
                            if (statistic.Name != process.Name)
                            {
                                continue;
                            }

                            if (statistic is not ProcessStatistics processStatistics)
                            {
                                Logger.Warning("Process statistics cast failed for {ProcessName}", process.Name);
                                continue;
                            }

                            // The URL scheduler's initialisation starts over on resume, so its saved progress is reset.
                            if (string.Equals(processStatistics.Name, "Initializing URL Scheduler", StringComparison.Ordinal))
                            {
                                processStatistics.Processed = 0;
                                processStatistics.Completion = 0;
                                processStatistics.IsComplete = false;
                            }

                            statistics.ProcessStatistics.Add(processStatistics);
                            process.ProcessStatistics = processStatistics;
                            break;
                        }
                        catch (Exception ex)
                        {
                            // A bad entry is logged and the search goes on with the next saved
                            // entry.
                            Logger.Error(ex, "Audit Action: Error Initialize {Name} Process Statistics", process.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Audit Action: Error Initialize Existing Process Statistics for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                }
            }

            WebsiteAuditCrawl.State = statistics;
        }

        /// <summary>
        /// Persists Initializing, adds the processes, then initializes each one in order. Returns
        /// early without saving Starting when the stored status or local flags show the audit
        /// should stop; Start rechecks Errored afterwards.
        /// </summary>
        private void InitialiseProcesses()
        {

            SaveJobStatus(WebsiteAuditorStatus.Initializing);
            Initializing?.Invoke(WebsiteAuditCrawl);

            AddProcesses();

            // Saved statistics are attached to processes that already exist, so this runs after
            // AddProcesses has added them.
            InitializeExistingProcessStatistics();
            // Saved again so the crawl row reflects the restored statistics state.
            SaveJobStatus(WebsiteAuditorStatus.Initializing);

            foreach (var process in Processes)
            {
                Logger.Information("WebsiteAuditCrawl.Status: {Status}", WebsiteAuditCrawl.Status);
                // The status is reread from the database before each process, so a stop or pause
                // saved by another caller ends initialization between processes.
                if (!IsAuditRunning(process))
                {
                    Logger.Information("Could Not Initialize due to Status of {Status} for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Status, WebsiteAuditCrawl.Id);
                    return;
                }

                // Processes already finished, stopped, or restored as complete are not
                // initialized; for example a resumed crawl whose first saved entry has IsComplete
                // true skips that process.
                if (CanContinue(process))
                {
                    InitialiseProcess(process);
                }
            }

            SaveJobStatus(WebsiteAuditorStatus.Starting);
        }

        /// <summary>
        /// Runs the processes one after another on the run's task: each StartProcess returns only
        /// when that process is done. Persists Running for both crawl and audit first, without
        /// going through SaveJobStatus, so no status callback is raised.
        /// </summary>
        private void StartProcesses()
        {
            _updateNotificationTimer?.Start();

            WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Running;
            WebsiteAuditCrawl.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));

            WebsiteAudit.LatestStatus = WebsiteAuditorStatus.Running;
            WebsiteAudit.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(WebsiteAudit));

            Started?.Invoke(WebsiteAuditCrawl);

            OnStart();

            foreach (var process in Processes)
            {
                Logger.Information("WebsiteAuditCrawl.Status: {Status}", WebsiteAuditCrawl.Status);
                if (!IsAuditRunning(process))
                {
                    Logger.Information("Could Not Start due to Status of {Status} for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Status, WebsiteAuditCrawl.Id);
                    // A stop, pause, cancel or interruption saved between processes ends the loop;
                    // later processes never start.
                    break;
                }

                if (CanContinue(process))
                {
                    StartProcess(process);
                }
            }

            // Processes may leave the crawl marked interrupted; ConnectionInterrupt then saves and
            // announces it before teardown.
            if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Interrupted || WebsiteAuditCrawl.Status == WebsiteAuditorStatus.ConnectionInterrupted)
            {
                ConnectionInterrupt();
            }

            // Mirrors whatever status the crawl ended with onto the parent audit.
            WebsiteAudit.LatestStatus = WebsiteAuditCrawl.Status;
            WebsiteAudit.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(WebsiteAudit));
        }

        /// <summary>
        /// Only inline processes do work here; the telemetry phase is still recorded for any other
        /// process. A thrown exception is rethrown to Start, where anything other than cancellation
        /// or disposal saves Errored.
        /// </summary>
        private void StartProcess(IProcess process)
        {
            Logger.Information("Audit Action: Starting {Name} Process.", process.Name);

            using var operation = OperationTelemetry.Start(
                "audit.phase",
                Logger,
                WebsiteAuditCrawl.Uuid,
                process.GetType().Name,
                websiteAuditCrawlId: WebsiteAuditCrawl.Id);

            try
            {
                if (process is IInlineProcess inlineProcess)
                {
                    inlineProcess.Process(WebsiteAuditCrawl, CrawledLog, CookieInfoJar);
                }

                // The outcome is cancelled when the token was cancelled, error when the crawl was
                // marked Errored, and success otherwise.
                operation?.Finish(CancellationToken.IsCancellationRequested
                    ? "cancelled"
                    : WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Errored
                        ? "error"
                        : "success");
            }
            catch (Exception)
            {
                operation?.Finish(CancellationToken.IsCancellationRequested ? "cancelled" : "error");
                throw;
            }
        }

        private void InitialiseProcess(IProcess process)
        {
            // The process's messages go through AddLogMessage, so they become the last log message
            // and reach the Log callback.
            process.Log += AddLogMessage;
            // Every process shares this processor's token and the ten second interval.
            process.Initialize(License, ProcessDatabaseSession, MainDatabaseSession, CancellationToken, _updateTimerInterval);
        }

        /// <summary>
        /// Stamps, saves and mirrors a status onto both the crawl and its parent audit.
        /// WebsiteAudit is never assigned in this class, so it must be set before the first status
        /// save.
        /// </summary>
        protected void SaveJobStatus(WebsiteAuditorStatus status)
        {
            if (status == WebsiteAuditorStatus.Errored)
            {
                Logger.Warning("Fatal error in Processor for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }

            WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
            WebsiteAuditCrawl.Status = status;
            WebsiteAuditCrawl.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));

            // A status update callback is sent only when the new status's enum value is greater
            // than ConnectionInterrupted's.
            if (WebsiteAuditCrawl.Status > WebsiteAuditorStatus.ConnectionInterrupted)
            {
                InvokeUpdateStatusUpdate();
            }

            WebsiteAudit.LatestStatus = WebsiteAuditCrawl.Status;
            WebsiteAudit.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(WebsiteAudit));
        }

        /// <summary>
        /// Errors go through ShouldLogRepeated so a failure repeating every tick is logged
        /// sparingly. The finally re-arms the timer; once teardown has set the field to null,
        /// nothing is restarted.
        /// </summary>
        private void UpdateNotificationTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                InvokeUpdateStatusUpdate();
            }
            catch (Exception ex)
            {
                if (ShouldLogRepeated(UpdateNotificationsFailedTemplate, ex))
                {
                    Logger.Error(ex, UpdateNotificationsFailedTemplate, WebsiteAuditCrawl.Id);
                }
            }
            finally
            {
                _updateNotificationTimer?.Start();
            }
        }

        /// <summary>
        /// Refreshes the cache and callback without persisting anything, unlike
        /// InvokeUpdateJobProgressUpdate.
        /// </summary>
        protected void InvokeUpdateStatusUpdate()
        {
            var statistics = GetJobProcessStatistics();
            statistics.CrawledLog = CrawledLog;

            WebsiteAuditorProcessStatisticsCache.Update(WebsiteAuditCrawl.Id, statistics);
            Update?.Invoke(WebsiteAuditCrawl, statistics);
        }

        /// <summary>
        /// Persists the statistics first, then notifies, then lets the subclass update its progress
        /// from the same snapshot.
        /// </summary>
        protected void InvokeUpdateJobProgressUpdate()
        {
            var statistics = UpdateAndSaveCurrentJobProcessStatistics();
            statistics.CrawledLog = CrawledLog;

            WebsiteAuditorProcessStatisticsCache.Update(WebsiteAuditCrawl.Id, statistics);
            Update?.Invoke(WebsiteAuditCrawl, statistics);

            UpdateJobProgress(statistics);
        }

        internal abstract void OnInitialize();

        internal abstract void OnStart();

        internal abstract void OnFinish();

        internal abstract void OnComplete();

        internal abstract void UpdateJobState(WebsiteAuditorProcessStatistics websiteAuditorProcessStatistics);

        internal abstract void UpdateJobProgress(WebsiteAuditorProcessStatistics websiteAuditorProcessStatistics);

        internal abstract void AddProcesses();

        public RateLimitRecoverySnapshot RateLimitRecovery => _rateLimitRecovery;

        /// <summary>
        /// A snapshot with an equal or newer revision replaces the current one; for example with
        /// revision 5 stored, revision 4 is ignored and revision 5 is accepted again.
        /// </summary>
        public void PublishRateLimitRecovery(RateLimitRecoverySnapshot snapshot)
        {
            if (snapshot == null || WebsiteAuditCrawl == null)
            {
                return;
            }

            lock (_sync)
            {
                if (_rateLimitRecovery != null && _rateLimitRecovery.Revision > snapshot.Revision)
                {
                    return;
                }

                _rateLimitRecovery = snapshot;
            }

            // Applied outside the lock; the retry count is set on the crawl log when there is one.
            CrawledLog?.SetWaitingToRetryCount(snapshot.RetryDebtCount);

            try
            {
                // This also goes through GetJobProcessStatistics, so it moves the processed
                // baseline and shortens the next per-minute delta.
                WebsiteAuditorProcessStatisticsCache.Update(WebsiteAuditCrawl.Id, GetJobProcessStatistics());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Audit Action: Error publishing rate limit recovery snapshot");
            }
        }

        /// <summary>
        /// Builds a fresh snapshot from the crawl and from each process's Progress. On failure the
        /// error is logged and a partly filled snapshot is returned, not an exception.
        /// </summary>
        public WebsiteAuditorProcessStatistics GetJobProcessStatistics()
        {
            var jobProcessStatistics = new WebsiteAuditorProcessStatistics();

            try
            {
                var jobStatus = WebsiteAuditCrawl.Status.ToString();
                jobProcessStatistics.JobStatus = jobStatus;
                jobProcessStatistics.WebsiteAuditCrawlId = WebsiteAuditCrawl.Id;
                jobProcessStatistics.CrawledLog = CrawledLog;
                jobProcessStatistics.Log = _log;
                jobProcessStatistics.RateLimitRecovery = _rateLimitRecovery;

                var processStatistics = new List<ProcessStatistics>();

                var totalProcessed = 0;
                var totalCompletion = 0;

                foreach (var process in Processes)
                {
                    var pStatistics = process.Progress();
                    // Processes that report no progress add nothing, yet still count in the
                    // divisor below.
                    if (pStatistics == null)
                    {
                        continue;
                    }

                    processStatistics.Add(pStatistics);

                    totalCompletion += pStatistics.Completion;
                    totalProcessed += pStatistics.Processed;
                }

                if (totalCompletion > 0 && Processes.Count > 0)
                {
                    // Average over all processes, rounded half to even; for example three
                    // processes at 100, 25 and no progress give 125 / 3 = 41.67, so 42, and two at
                    // 100 and 25 give 62.5, so 62. With nothing completed, Completion keeps its
                    // default.
                    var completion = (int)Math.Round((decimal)totalCompletion / Processes.Count, 0);
                    jobProcessStatistics.Completion = completion;
                }

                using (_sync.EnterScope())
                {
                    // The change since the last call is scaled from the timer interval to a
                    // per-minute rate. Both the timer and the teardown call this and share
                    // _previouslyProcessed, so the rate depends on how often it is called.
                    var processedThisInterval = totalProcessed - _previouslyProcessed;

                    if (processedThisInterval > 0)
                    {
                        // With the 10000 ms interval the delta is multiplied by 6; for example 120
                        // items since the last call report 720 per minute. A zero or negative
                        // delta leaves the rate at its default.
                        jobProcessStatistics.ProcessesPerMinute = (int)(processedThisInterval * TimeSpan.FromMinutes(1).TotalMilliseconds / _updateTimerInterval);
                    }

                    _previouslyProcessed = totalProcessed;
                }

                if (jobProcessStatistics.CrawledLog != null)
                {
                    // Keeps the crawl's counts in memory in step with the crawl log; they are only
                    // written when the crawl is next saved.
                    WebsiteAuditCrawl.NumberOfAuditedUrls = jobProcessStatistics.CrawledLog.CrawlCount;
                    WebsiteAuditCrawl.NumberOfQueuedUrls = jobProcessStatistics.CrawledLog.Scheduled;

                    _desktopOperation?.Progress(jobProcessStatistics.CrawledLog.CrawlCount, jobProcessStatistics.CrawledLog.Scheduled);
                }

                jobProcessStatistics.ProcessStatistics = processStatistics;
            }
            catch (Exception ex)
            {
                if (ShouldLogRepeated(GetProcessStatisticsFailedTemplate, ex))
                {
                    Logger.Error(ex, GetProcessStatisticsFailedTemplate, WebsiteAuditCrawl.Id);
                }
            }

            return jobProcessStatistics;
        }

        /// <summary>
        /// Once _countsWritten is set this returns true for every failure without consulting the
        /// suppression log.
        /// </summary>
        private bool ShouldLogRepeated(string template, Exception exception)
        {
            lock (_countsLock)
            {
                return _countsWritten || _repeatedEvents.ShouldLog(Logger, template, exception);
            }
        }

        /// <summary>
        /// Called once at the end of teardown; after it, failures are no longer suppressed.
        /// </summary>
        private void LogRepeatedEventCounts()
        {
            lock (_countsLock)
            {
                _countsWritten = true;
                _repeatedEvents.LogSuppressedCounts();
            }
        }

        /// <summary>
        /// Saves the current snapshot as the crawl's state and its JSON, so
        /// InitializeExistingProcessStatistics can restore it on resume.
        /// </summary>
        internal WebsiteAuditorProcessStatistics UpdateAndSaveCurrentJobProcessStatistics()
        {
            var statistics = GetJobProcessStatistics();

            WebsiteAuditCrawl.State = statistics;
            WebsiteAuditCrawl.SerializedJobProcessStatistics = JsonHelper.Serialize(WebsiteAuditCrawl.State);
            WebsiteAuditCrawl.ProcessCompletion = statistics.Completion;

            if (statistics.CrawledLog != null)
            {
                WebsiteAuditCrawl.NumberOfAuditedUrls = statistics.CrawledLog.CrawlCount;
                WebsiteAuditCrawl.NumberOfQueuedUrls = statistics.CrawledLog.Scheduled;
            }

            // These serialized fields are cleared on the in-memory crawl before it is saved, so
            // anything reading them from this object afterwards gets null.
            WebsiteAuditCrawl.SerializedSettings = null;
            WebsiteAuditCrawl.SerializedHintStatistics = null;
            WebsiteAuditCrawl.SerializedFixedHintMessages = null;
            WebsiteAuditCrawl.SerializedPreviousHintStatistics = null;
            WebsiteAuditCrawl.SerializedPreAuditResults = null;
            WebsiteAuditCrawl.SerializedPrintSettings = null;

            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));

            return statistics;
        }

        /// <summary>
        /// Signature fits both direct calls and process Log events; the message is kept for the
        /// next statistics snapshot and forwarded to the Log callback.
        /// </summary>
        internal void AddLogMessage(WebsiteAuditCrawl websiteAuditCrawl, string message)
        {
            _log = message;
            Log?.Invoke(WebsiteAuditCrawl, message);
        }

        /// <summary>
        /// The stored status wins: a mismatch with memory is only logged, and a stopping, paused,
        /// deleting, errored or interrupted status in the database returns false. Local flags,
        /// disposal and token cancellation also return false.
        /// </summary>
        private bool IsAuditRunning(IProcess process)
        {
            var statusFromDb = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(WebsiteAuditCrawl.Id)).Status;

            if (WebsiteAuditCrawl.Status != statusFromDb)
            {
                Logger.Warning("WebsiteAuditCrawl status different: WebsiteAuditCrawl.Status: {MemoryStatus} websiteAuditCrawl.Status: {DatabaseStatus} for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Status, statusFromDb, WebsiteAuditCrawl.Id);
            }

            if (statusFromDb == WebsiteAuditorStatus.StopRequested
                || statusFromDb == WebsiteAuditorStatus.Stopped
                || statusFromDb == WebsiteAuditorStatus.Interrupted
                || statusFromDb == WebsiteAuditorStatus.PauseRequested
                || statusFromDb == WebsiteAuditorStatus.Paused
                || statusFromDb == WebsiteAuditorStatus.Cancelled
                || statusFromDb == WebsiteAuditorStatus.DeleteRequested
                || statusFromDb == WebsiteAuditorStatus.Deleting
                || statusFromDb == WebsiteAuditorStatus.Errored
                || statusFromDb == WebsiteAuditorStatus.ConnectionInterrupted)
            {
                return false;
            }

            if (IsStopped)
            {
                return false;
            }

            if (IsCancelled)
            {
                return false;
            }

            if (IsDisposed)
            {
                return false;
            }

            if (CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A process restored with complete statistics is treated like a finished one and skipped.
        /// </summary>
        private static bool CanContinue(IProcess process)
        {
            if (process.IsFinished)
            {
                return false;
            }

            if (process.IsStopped)
            {
                return false;
            }

            if (process.ProcessStatistics is { IsComplete: true })
            {
                return false;
            }

            return true;
        }

        protected bool IsCancelled { get; set; }
        /// <summary>
        /// Set by every control call and by teardown; Start clears it.
        /// </summary>
        public bool IsStopped { get; protected set; }
        public bool IsDisposed { get; set; }

        /// <summary>
        /// Set by subclasses; may be null, and the statistics code checks for that.
        /// </summary>
        protected CrawledLog CrawledLog { get; set; }

        public string Name { get; }
        public DalrotixConfig DalrotixConfig { get; set; }
        public SubscriptionLicense License { get; }
        public WebsiteAudit WebsiteAudit { get; protected set; }
        public WebsiteAuditCrawl WebsiteAuditCrawl { get; protected set; }
        /// <summary>
        /// Reads the in-memory status, which the control calls and SaveJobStatus keep current.
        /// </summary>
        public WebsiteAuditorStatus Status => WebsiteAuditCrawl.Status;
        protected CookieInfoJar CookieInfoJar { get; set; }
        protected IMainDatabaseSession MainDatabaseSession { get; }
        protected IProcessDatabaseSession ProcessDatabaseSession { get; }
        public CancellationTokenSource CancellationTokenSource { get; }
        public CancellationToken CancellationToken { get; }
        /// <summary>
        /// Filled by AddProcesses; its order is the order processes are initialized and run.
        /// </summary>
        public List<IProcess> Processes { get; }
        public Action<WebsiteAuditCrawl> Initializing { get; set; }
        public Action<WebsiteAuditCrawl> Started { get; set; }
        public Action<WebsiteAuditCrawl, string> Log { get; set; }

        public Action<WebsiteAuditCrawl, WebsiteAuditorProcessStatistics> Update { get; set; }

        public Action<WebsiteAuditCrawl> Cancelled { get; set; }
        public Action<WebsiteAuditCrawl> ConnectionInterrupted { get; set; }
        public Action<WebsiteAuditCrawl> Paused { get; set; }
        public Action<WebsiteAuditCrawl> Finished { get; set; }
        public Action<WebsiteAuditCrawl> Complete { get; set; }
        public Action<WebsiteAuditCrawl> Stopped { get; set; }
        public Action<WebsiteAuditCrawl, Exception> Error { get; set; }

        public Settings Settings { get; set; }
        public IAuditWakeLock WakeLock { get; set; }
        public ILogger Logger { get; }

        /// <summary>
        /// Repeated calls do nothing. Sets IsStopped so IsAuditRunning refuses further processes,
        /// but does not wait for the run to end; callers can use RunEnded for that.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsStopped = true;
            IsDisposed = true;

            StopAndDisposeProcessTimers();

            DisposeCancellationToken();

            CookieInfoJar?.Clear();
        }

        /// <summary>
        /// Does nothing once the timer is gone, so teardown and Dispose can both call it.
        /// </summary>
        protected void StopAndDisposeProcessTimers()
        {
            if (_updateNotificationTimer == null)
            {
                return;
            }

            try
            {
                _updateNotificationTimer?.Stop();
                _updateNotificationTimer?.Dispose();
                _updateNotificationTimer = null;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Exception occurred during timer disposal for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Does nothing once IsCancelled is set, and sets it first, so this method disposes the
        /// source at most once.
        /// </summary>
        private void DisposeCancellationToken()
        {
            if (IsCancelled)
            {
                return;
            }
            IsCancelled = true;

            try
            {
                CancellationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Exception occurred during cancellation token disposal for {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Triggers the collection meant for the end of a stage; called once during teardown.
        /// </summary>
        protected static void CleanUpMemory()
        {
            GCManager.CollectAtStageEnd();
        }

        /// <summary>
        /// Moves NotStarted to Running in Start, to Ending when teardown begins, and to Ended in
        /// EndRun; CancelForDeletion acts only in Running and Ending.
        /// </summary>
        private enum RunState
        {
            NotStarted,
            Running,
            Ending,
            Ended
        }
    }
}
