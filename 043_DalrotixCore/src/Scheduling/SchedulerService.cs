/*
 * Polls for scheduled website audits on a one-shot 15-second timer that each pass re-arms, turning
 * due schedules into real audits. A pass reads the subscription license and does nothing on
 * Limited or ScheduleExpired licenses. Otherwise it loads candidates with
 * GetNextScheduledAuditQuery and, per audit, either creates it through WebsiteAuditManager or
 * marks it Missed, then saves it with UpdateWebsiteAuditCommand. An in-memory key set shared
 * across passes stops one audit being handled twice in a day, ISO week or month. Stop and Dispose
 * halt the timer and cancel the token that ends polling.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Core.Data;
using Dalrotix.Core.Data.Queries;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Core.Scheduling.Commands;
using Dalrotix.Core.Scheduling.Queries;

namespace Dalrotix.Core.Scheduling
{
    class SchedulerService
    {
        private readonly Application _application;
        private readonly IMainDatabaseSession _databaseSession;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _cancellationToken;

        private IProcessor _runningProcessor;
        private System.Timers.Timer _processTimer;

        /// <summary>
        /// Invoked on the thread-pool thread used by Start, after the timer has been started.
        /// </summary>
        public Action OnStart;

        private bool _isRunning;
        private bool _isStarting;

        /// <summary>
        /// Keys handled by this instance, such as week_10_42 for audit 42 in ISO week 10; nothing
        /// removes entries, so the set grows by one key per audit per period while the process
        /// runs.
        /// </summary>
        HashSet<string> _scheduledAudits = new HashSet<string>();

        public SchedulerService(Application application, IMainDatabaseSession databaseSession)
        {
            _application = application;
            _databaseSession = databaseSession;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            InitProcessTimer();
        }

        public void Start()
        {
            // Runs on the thread pool so Start returns at once; callers that need to know the
            // timer is running must hook OnStart.
            Task.Run(() =>
            {
                _application?.Logger?.Debug("Scheduler Service Start Waiting");
                _application?.Logger?.Debug("Scheduler Service Starting");

                _processTimer?.Start();

                _application?.Logger?.Debug("Scheduler Service Started");

                OnStart?.Invoke();

                return;
            });
        }

        public void Stop()
        {
            Dispose();
        }

        private void InitProcessTimer()
        {
            _processTimer = new System.Timers.Timer();
            // AutoReset false makes the timer fire once per Start; each pass ends by calling Start
            // again, so the 15000 ms (15 s) gap is measured from the end of one pass to the next
            // firing.
            _processTimer.AutoReset = false;
            // Enabling here arms the timer already at construction; the Interval set next applies
            // to that countdown.
            _processTimer.Enabled = true;
            _processTimer.Interval = 15000;
            _processTimer.Elapsed += ProcessTimerOnElapsed;
        }

        /// <summary>
        /// Once cancelled, the check throws before the try, so the timer is not re-armed and
        /// polling stops. Failures in a pass are only logged at Debug level and re-arm the timer
        /// unless cancellation was requested.
        /// </summary>
        private void ProcessTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            ThrowIfCancellationRequested();
            try
            {
                CheckForScheduledAudits();
            }
            catch (Exception ex)
            {
                _application?.Logger?.Debug($"Scheduler Service check failed: {ex}");
                if (!_cancellationToken.IsCancellationRequested)
                {
                    _processTimer?.Start();
                }
            }
        }

        private void CheckForScheduledAudits()
        {
            // Restricted licenses skip the pass but still re-arm the timer, so scheduling picks up
            // again on a later pass once the license type changes.
            SubscriptionLicense license = _application.LicenseClient.GetSubscriptionLicense();
            if (license.Type == LicenseType.Limited || license.Type == LicenseType.ScheduleExpired)
            {
                _processTimer?.Start();
                return;
            }

            // A null result is treated like an empty one: nothing is updated and the timer is
            // re-armed.
            var scheduledAudits = _databaseSession.Query(new GetNextScheduledAuditQuery());
            if (scheduledAudits != null)
            {
                foreach (var scheduledAudit in scheduledAudits)
                {
                    // Every continue inside this try also skips the UpdateWebsiteAuditCommand
                    // below, leaving the row as stored.
                    try
                    {
                        // Skip if we have already created audits today...
                        if (scheduledAudit.ScheduledLastCreated != null)
                        {
                            // Matches only a stored midnight value, which is what a successful
                            // recurring create writes; this persisted check holds across restarts,
                            // unlike the in-memory keys.
                            if (scheduledAudit.ScheduledLastCreated.Value == DateTime.Today)
                            {
                                continue;
                            }
                        }

                        // Without a date the schedule can be neither created nor marked, so it is
                        // left untouched.
                        if (scheduledAudit.ScheduledDateTime == null)
                        {
                            continue;
                        }

                        // Daily, Fortnightly, Once and any other interval share the per-day key;
                        // the weekly key holds only the ISO week number.
                        var key = $"day_{DateTime.Today}_{scheduledAudit.Id}";
                        if (scheduledAudit.ScheduledInterval == Interval.Weekly)
                        {
                            key = $"week_{DateTime.Today.GetIso8601WeekOfYear()}_{scheduledAudit.Id}";
                        }
                        else if (scheduledAudit.ScheduledInterval == Interval.Monthly)
                        {
                            key = $"month_{DateTime.Today.Year}_{DateTime.Today.Month}_{scheduledAudit.Id}";
                        }

                        if (_scheduledAudits.Contains(key))
                        {
                            continue;
                        }

                        // The key is recorded before the create attempt, so a failed Create is not
                        // retried by this instance until the key changes with the next day, week
                        // or month.
                        _scheduledAudits.Add(key);

                        var scheduledDateTime = scheduledAudit.ScheduledDateTime.Value;

                        if (!_application.Settings.DisableScheduledAudits)
                        {
                            // With RunMissedScheduledAudits off, only a ScheduledDateTime dated
                            // today creates an audit; any other date takes the Missed branch.
                            if (_application.Settings.RunMissedScheduledAudits || scheduledDateTime.Date == DateTime.Today)
                            {
                                // A past time is moved up to now, e.g. 09:00 seen at 09:20 becomes
                                // 09:20, so Create never receives a time earlier than now; a later
                                // time is kept.
                                scheduledAudit.ScheduledDateTime = scheduledDateTime < DateTime.Now ? DateTime.Now : scheduledDateTime;
                                var websiteAuditManager = new WebsiteAuditManager(_application, (MainDatabaseSession)_databaseSession, _application.Logger);
                                var response = websiteAuditManager.Create(scheduledAudit, true);
                                // Either flag marks failure; the row is then not saved and,
                                // because its key is already recorded, not retried in this period.
                                if (!response.IsSuccess || response.IsError)
                                {
                                    continue;
                                }

                                // A one-off schedule is cleared and unscheduled after its single
                                // audit; recurring ones record today so later passes today skip
                                // them.
                                if (scheduledAudit.ScheduledInterval == Interval.Once)
                                {
                                    scheduledAudit.ScheduledDateTime = null;
                                    scheduledAudit.Scheduled = false;
                                    scheduledAudit.ScheduledLastCreated = null;
                                    scheduledAudit.ScheduledStartNow = true;
                                }
                                else
                                {
                                    scheduledAudit.ScheduledLastCreated = DateTime.Today;
                                }

                                scheduledAudit.ScheduledStatus = SchedulerStatus.Scheduled;
                            }
                            else
                            {
                                // Missed one-off schedules are cleared the same way and so never
                                // retried; recurring ones keep their schedule and get a next run
                                // below.
                                if (scheduledAudit.ScheduledInterval == Interval.Once)
                                {
                                    scheduledAudit.ScheduledDateTime = null;
                                    scheduledAudit.Scheduled = false;
                                    scheduledAudit.ScheduledLastCreated = null;
                                    scheduledAudit.ScheduledStartNow = true;
                                }

                                scheduledAudit.ScheduledStatus = SchedulerStatus.Missed;
                            }
                        }
                        else
                        {
                            // With scheduled audits disabled, every due schedule is marked Missed
                            // instead of run, one-off ones also cleared.
                            if (scheduledAudit.ScheduledInterval == Interval.Once)
                            {
                                scheduledAudit.ScheduledDateTime = null;
                                scheduledAudit.Scheduled = false;
                                scheduledAudit.ScheduledLastCreated = null;
                                scheduledAudit.ScheduledStartNow = true;
                            }

                            scheduledAudit.ScheduledStatus = SchedulerStatus.Missed;
                        }

                        // Only schedules still active get a next run; one-off ones were
                        // unscheduled above.
                        if (scheduledAudit.Scheduled)
                        {
                            scheduledAudit.SetNextRunDateTime();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is stored on the audit and the row still saved, so one bad
                        // schedule does not stop the rest of the pass.
                        scheduledAudit.ScheduledErrorMessage = ex.ToString();
                    }

                    _databaseSession.Execute(new UpdateWebsiteAuditCommand(scheduledAudit));
                }
            }

            _processTimer?.Start();
        }

        /// <summary>
        /// Static and independent of the timer: inserts a ScheduledAudit row for the audit, or
        /// nothing when it has no ScheduledDateTime.
        /// </summary>
        public static void CreateScheduledAudit(IMainDatabaseSession databaseSession, WebsiteAudit websiteAudit)
        {
            if (websiteAudit.ScheduledDateTime == null)
            {
                return;
            }

            var scheduledDateTime = websiteAudit.ScheduledDateTime.Value;
            
            var scheduledAudit = new ScheduledAudit();
            scheduledAudit.Created = DateTime.Now;
            scheduledAudit.NextRun = scheduledDateTime;
            scheduledAudit.WebsiteAuditId = websiteAudit.Id;

            var today = DateTime.Today;

            if (websiteAudit.ScheduledInterval != null)
            {
                // Adding the same span to both sides makes each test effectively "scheduled before
                // today's midnight"; such a schedule moves to one interval after today at
                // midnight, losing its time, e.g. weekly from three days ago gives NextRun = today
                // + 7 days. Times from earlier today, and Once or null intervals, keep the
                // scheduled time.
                switch (websiteAudit.ScheduledInterval)
                {
                    case Interval.Monthly:
                        if (scheduledDateTime.AddMonths(1) < today.AddMonths(1))
                        {
                            scheduledAudit.NextRun = today.AddMonths(1);
                        }
                        break;
                    case Interval.Fortnightly:
                        if (scheduledDateTime.AddDays(14) < today.AddDays(14))
                        {
                            scheduledAudit.NextRun = today.AddDays(14);
                        }
                        break;
                    case Interval.Weekly:
                        if (scheduledDateTime.AddDays(7) < today.AddDays(7))
                        {
                            scheduledAudit.NextRun = today.AddDays(7);
                        }
                        break;
                    case Interval.Daily:
                        if (scheduledDateTime.AddDays(1) < today.AddDays(1))
                        {
                            scheduledAudit.NextRun = today.AddDays(1);
                        }
                        break;
                }
            }

            databaseSession.Execute(new CreateScheduledAuditCommand(scheduledAudit));
        }

        /// <summary>
        /// Returns quietly while not cancelled; otherwise the token throws
        /// OperationCanceledException.
        /// </summary>
        private void ThrowIfCancellationRequested()
        {
            if (!_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Stops and disposes the timer before cancelling the token, and swallows every exception,
        /// so a repeated call does not throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                DisposeProcessTimer();
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
            }
            catch
            {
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
            }
        }
    }
}
