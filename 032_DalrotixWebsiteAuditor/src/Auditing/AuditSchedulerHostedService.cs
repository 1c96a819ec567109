/*
 * Runs the audit scheduler as a hosted background service: every five seconds it checks the
 * licence, connectivity, Chrome readiness, the pause setting and capacity, then fetches the next
 * crawl from the main database and starts a WebsiteAuditProcessor for it on a background task.
 * Live processors sit in a concurrent map keyed by crawl id, and lifecycle events, public control
 * calls and the zombie sweep all remove and dispose them through one helper. StartAsync must run
 * Initialize first, because every later call uses the database session and cancellation source it
 * creates. Network-change events pause or requeue audits as connectivity drops or returns.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints.Analysis;
using Dalrotix.Core.Networking;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Observability;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Auditing;

public sealed partial class AuditSchedulerHostedService : BackgroundService
{
    /// <summary>
    /// Tick period of the scheduler loop in seconds. The zombie sweep also multiplies its per-crawl
    /// observation count by this value to turn that count into elapsed seconds.
    /// </summary>
    private const int NumberOfSecondsToCheckForNewAudits = 5;
    /// <summary>
    /// Limit in seconds for crawls stuck in a requested, interrupted or already-stopped state. At
    /// one observation per five-second tick, this is 3600 / 5 = 720 observations.
    /// </summary>
    private const int MaximumTimeAnAuditCanBeStuckForSeconds = 3600;
    /// <summary>
    /// Longer limit for crawls stuck in a starting, queued or resuming state. At one observation
    /// per five-second tick, 43200 / 5 = 8640 observations.
    /// </summary>
    private const int MaximumTimeAResumingAuditCanBeStuckForSeconds = 43200;
    /// <summary>
    /// Single-slot gate that lets only one CheckForNewAuditsAsync run at a time. Dispose disposes
    /// it, and the check method treats an ObjectDisposedException from the wait as a signal to
    /// return quietly.
    /// </summary>
    private readonly SemaphoreSlim _newAuditSemaphore = new(1, 1);
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Processors that are currently live, keyed by WebsiteAuditCrawl id. An entry is added only
    /// after its processor has started, and it leaves only through DisposeAndRemoveRunningAudit or
    /// the rollback in StartAudit.
    /// </summary>
    private readonly ConcurrentDictionary<long, WebsiteAuditProcessor> _runningAudits = new();
    /// <summary>
    /// For each crawl id, the number of zombie-sweep observations in which the crawl was found in a
    /// non-running status. It is a plain Dictionary, so it is touched only through
    /// RemoveZombieAudit and DisposeZombieAuditIfStuckForMoreThanAllowedTime.
    /// </summary>
    private readonly Dictionary<long, int> _stuckWebsiteAuditProcessors = new();
    private readonly IApplicationRestartService _applicationRestartService;
    private readonly ILogger _logger;

    /// <summary>
    /// Last known connectivity state. It is written by network-change handlers on other threads and
    /// read on each tick, so it is volatile. The constructor replaces the initial true with a real
    /// probe.
    /// </summary>
    private volatile bool _previouslyConnectedToInternet = true;
    private readonly IAuditWakeLock? _auditWakeLock;
    /// <summary>
    /// Records Chrome and Internet observations for queued audits. Its Observe methods tell
    /// CheckForNewAuditsAsync whether to hold the current tick.
    /// </summary>
    private readonly QueuedAuditStateLog _queuedAuditStateLog;
    /// <summary>
    /// These three trackers gate error logging in the loop: an error is logged only when IsFirst
    /// reports true, and Succeeded or Completed report the outcome of each attempt.
    /// </summary>
    private readonly RepeatedFailure _logIfOverdueFailures = new("LogIfOverdue");
    private readonly RepeatedFailure _checkForNewAuditsFailures = new("CheckForNewAuditsAsync");
    private readonly RepeatedFailure _terminateZombieAuditsFailures = new("TerminateZombieAudits");

    private bool _disposed = false;
    private MainDatabaseSession? _mainDatabaseSession;
    private CancellationTokenSource? _cancellationTokenSource;
    private CancellationToken _cancellationToken;
    private bool _invalidLicenseWarningLogged = false;
    /// <summary>
    /// True from construction until ExecuteAsync begins, and again while StartAudit is starting a
    /// processor. While it is true, CanStartAudit refuses and IsRunning reports true.
    /// </summary>
    private bool _isStarting;
    /// <summary>
    /// Thread capacity for the Bot crawler, recomputed on each tick that gets as far as the
    /// capacity checks. FetchNextNewAudit and the thread check in CanStartAudit both read it.
    /// </summary>
    private int _maximumAvailableThreads;
    /// <summary>
    /// Set by StopAsync and Stop. Once it is true, IsServiceHealthy fails, which ends the loop, and
    /// CheckForNewAuditsAsync returns at its first line.
    /// </summary>
    private bool _applicationClosingDown;

    /// <summary>
    /// Queue reason shown while a Browser crawl waits for the first Chrome launch attempt.
    /// ReasonToHoldForChrome returns it.
    /// </summary>
    internal const string WaitingForChromeReason = "Waiting for Chrome to download and start";

    public int MaximumAvailableThreads => _maximumAvailableThreads;

    /// <summary>
    /// Resolves its services from a short-lived scope and keeps references to them. _isStarting is
    /// set to true here so that no audit can be admitted before ExecuteAsync has run its startup
    /// resync.
    /// </summary>
    public AuditSchedulerHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _isStarting = true;

        using var scope = _serviceScopeFactory.CreateScope();

        Logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>();
        _logger = Logger.ForContext(GetType());

        DalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();
        _queuedAuditStateLog = new QueuedAuditStateLog(_logger, DalrotixConfig.IsCloud);
        SettingsHelper = scope.ServiceProvider.GetRequiredService<SettingsHelper>();

        _applicationRestartService = scope.ServiceProvider.GetRequiredService<IApplicationRestartService>();

        // Optional service, so it may be null. It is handed to every processor as its WakeLock.
        _auditWakeLock = scope.ServiceProvider.GetService<IAuditWakeLock>();

        // Connectivity is probed here. The result is the initial baseline the next network-change
        // check compares against; each check then updates it.
        _previouslyConnectedToInternet = InternetConnectivityVerifier.TryToDetectInternetConnectionStatus(Logger);
    }

    public ILokiLogger Logger { get; }

    public DalrotixConfig DalrotixConfig { get; }

    public SettingsHelper SettingsHelper { get; set; }

    /// <summary>
    /// The order matters here. Initialize creates the database session and token source that the
    /// network handlers and the loop rely on, so it runs before the subscriptions and before
    /// base.StartAsync launches ExecuteAsync.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.Information("Audit Scheduler Starting.");
        Initialize();
        DetectInternetDisconnect();
        return base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// A disposed service returns at once. Otherwise the closing flag is raised before
    /// base.StopAsync signals the stopping token, so a tick that is already in flight exits early.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        if (_disposed)
            return Task.CompletedTask;

        try
        {
            _logger.Information("Audit Scheduler Stopping.");

            _applicationClosingDown = true;

            return base.StopAsync(cancellationToken);
        }
        finally
        {
            _logger.Information("Audit Scheduler Stopped.");
        }
    }

    /// <summary>
    /// Runs once per service lifetime. First it clears _isStarting and resyncs statuses left over
    /// from a previous process, then it loops on a five-second PeriodicTimer until the token is
    /// cancelled or IsServiceHealthy fails.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield so that StartAsync can complete immediately and not wait for ExecuteAsync to start
        await Task.Yield();

        _logger.Information("Audit Scheduler Started");
        _isStarting = false;

        // Must run before the first tick. It moves crawls that the previous process left as
        // Running or in transitional states to Resuming, Paused, Stopped or Errored, so that the
        // first check sees consistent rows.
        UpdateAuditStatuses();

        SetLastAuditCheckDate();

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(NumberOfSecondsToCheckForNewAudits));

        try
        {
            // The health check runs after each tick fires. A Stop or Dispose between ticks ends
            // the loop without another check, and a cancelled token makes WaitForNextTickAsync
            // throw OperationCanceledException, which is caught below.
            while (await timer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested && IsServiceHealthy())
            {
                try
                {
                    // Errors here are contained so that they never block the audit check that
                    // follows on the same tick.
                    _applicationRestartService.LogIfOverdue(DalrotixConfig.ApplicationStartTime);
                    _logIfOverdueFailures.Succeeded(_logger);
                }
                catch (Exception e)
                {
                    if (_logIfOverdueFailures.IsFirst())
                    {
                        _logger.Error(e, "Error calling LogIfOverdue");
                    }
                }

                await CheckForNewAuditsAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Information("Audit Scheduler was cancelled.");
        }
        catch (ObjectDisposedException)
        {
            // Covers app shutdown race.
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Audit Scheduler has errored.");
        }

        _logger.Warning("Audit Scheduler Stopped");
    }

    /// <summary>
    /// Passes the number of live processors so the restart service can take into account whether
    /// any audits are in memory. The only caller invokes it on cloud when nothing is running or
    /// fetched, and any error is logged rather than thrown.
    /// </summary>
    private async Task RestartApplicationIfRequiredAsync()
    {
        try
        {
            await _applicationRestartService.RestartIfRequiredAsync(DalrotixConfig.ApplicationStartTime, _runningAudits.Count);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error calling RestartIfRequiredAsync");
        }
    }

    private void Initialize()
    {
        // Creates the writeable session that every query and command in this class uses through
        // the null-forgiving operator. Calling anything that touches the database before
        // Initialize would throw NullReferenceException.
        _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        // StartAudit passes this token to Task.Run, and Dispose cancels it.
        _cancellationTokenSource = new CancellationTokenSource();
        _cancellationToken = _cancellationTokenSource.Token;

        HintIndexManager.Initialize(_logger);
    }

    private bool IsServiceHealthy() => !_disposed && !_applicationClosingDown;

    /// <summary>
    /// Marks the service as closing before disposing it, so the loop and any later check exit.
    /// </summary>
    public void Stop()
    {
        _applicationClosingDown = true;
        Dispose();
    }

    /// <summary>
    /// Used when connectivity drops. Every processor is told to ConnectionInterrupt first, and only
    /// then are all of them disposed and removed.
    /// </summary>
    public void PauseForConnectDropped()
    {
        InterruptAll();
        DisposeAndRemoveRunningAudits();
    }

    private void SetLastAuditCheckDate()
    { 
        SettingsHelper.SaveLastNewAuditCheck();
    }

    /// <summary>
    /// Marks the audit and the crawl as Starting in the database, then builds, wires and starts a
    /// processor on a thread-pool task, and only registers it after Start returns. The calling tick
    /// does not wait for that task to finish.
    /// </summary>
    public void StartAudit(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // A crawl with id 0 has no database row to update. It is logged and nothing is written.
        if (websiteAuditCrawl.Id == 0)
        {
            _logger.Error("Error starting audit. WebsiteAuditCrawlId is 0 for {WebsiteAuditId}", websiteAuditCrawl.WebsiteAuditId);
            return;
        }

        // On cloud the requested threads are clamped to what is available for this crawler type.
        // For example, a crawl asking for 20 threads with 8 available is lowered to 8, on the
        // in-memory settings only.
        if (IsServer())
        {
            var maxAvailableThreads = CrawlerHelper.MaximumThreadsAvailable(_mainDatabaseSession!, websiteAuditCrawl.Settings.CrawlerType);
            if (websiteAuditCrawl.Settings.MaximumNumberThreads > maxAvailableThreads)
            {
                websiteAuditCrawl.Settings.MaximumNumberThreads = maxAvailableThreads;
            }
        }

        // Both the audit and the crawl are marked Starting before the processor exists. If the
        // start then fails, the catch blocks move both to Errored, so neither is left in
        // Starting.
        var websiteAudit = _mainDatabaseSession!.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
        websiteAudit.LatestStatus = WebsiteAuditorStatus.Starting;
        _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

        websiteAuditCrawl.Status = WebsiteAuditorStatus.Starting;
        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
        _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));

        try
        {
            _isStarting = true;
            Task.Run(() =>
            {
                // The logger carries project, audit, crawl, URL and crawler labels. Bot crawls are
                // labelled HTML and every other crawler type is labelled Chrome.
                var auditLogger = _logger
                    .ForContext("WebsiteAuditProject", websiteAudit?.Name)
                    .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                    .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
                    .ForContext("WebsiteAuditUrl", websiteAuditCrawl.Url)
                    .ForContext("WebsiteAuditCrawler", websiteAuditCrawl.Settings.CrawlerType == CrawlerType.Bot ? "HTML" : "Chrome");
                try
                {
                    var subscriptionLicense = Core.StaticServiceProvider.Common.LicenseClientContext.GetSubscriptionLicense();
                    // Creates or reuses the per-crawl database session that the processor uses
                    // alongside the shared main session.
                    var processDatabaseSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, auditLogger);

                    var auditProcessor = new WebsiteAuditProcessor(websiteAuditCrawl,
                        DalrotixConfig,
                        subscriptionLicense,
                        _mainDatabaseSession,
                        processDatabaseSession,
                        auditLogger) 
                    { 
                        WakeLock = _auditWakeLock
                    };

                    // The handlers are attached before Start so that lifecycle events raised once
                    // the run begins reach the scheduler. DisposeAndRemoveRunningAudit detaches
                    // the same nine handlers.
                    auditProcessor.Initializing += Initializing;
                    auditProcessor.Paused += Paused;
                    auditProcessor.Cancelled += Cancelled;
                    auditProcessor.ConnectionInterrupted += ConnectionInterrupted;
                    auditProcessor.Started += Started;
                    auditProcessor.Stopped += Stopped;
                    auditProcessor.Finished += Finished;
                    auditProcessor.Complete += Complete;
                    auditProcessor.Error += Error;
                    auditProcessor.Start();

                    // Removes and disposes any processor already registered under this id before
                    // the new one takes its place, so the replaced one is not left running.
                    DisposeAndRemoveRunningAudit(websiteAuditCrawl.Id);
                    _runningAudits[websiteAuditCrawl.Id] = auditProcessor;
                    _isStarting = false;
                }
                catch (Exception e)
                {
                    // Any failure while building or starting the processor marks the crawl Errored
                    // with a support message. Serialize is called before the full update so that
                    // the stored settings match the object, and the parent audit is also set to
                    // Errored when it was found.
                    auditLogger.Error(e, "Error starting audit.");

                    websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                    websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    websiteAuditCrawl.Error = "Error starting audit. Please contact support.";
                    websiteAuditCrawl.Serialize();

                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
                    if (websiteAudit is not null)
                    {
                        websiteAudit.LatestStatus = WebsiteAuditorStatus.Errored;
                        _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
                    }
                }
                finally
                {
                    _isStarting = false;
                }
            }, _cancellationToken);
        }
        catch (Exception e)
        {
            _isStarting = false;
            websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
            websiteAuditCrawl.Error = "Error starting audit. Please contact support.";
            websiteAuditCrawl.Serialize();

            _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));

            websiteAudit.LatestStatus = WebsiteAuditorStatus.Errored;
            _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));

            _logger
                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
                .ForContext("Url", websiteAuditCrawl.Url)
                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                .ForContext("Project", websiteAudit?.Name)
                .Error(e, "Error starting audit task.");

            if (_runningAudits.ContainsKey(websiteAuditCrawl.Id))
            {
                _runningAudits.TryRemove(websiteAuditCrawl.Id, out _);
            }
        }
        finally
        {
            _isStarting = false;
        }
    }

    /// <summary>
    /// Looks up the live processor and forwards the request to it. An unknown id does nothing, and
    /// exceptions are logged, not thrown. PauseAudit, StopAudit, StopCurrentAuditProcess and
    /// FinishAudit follow the same pattern for their own operation.
    /// </summary>
    public void CancelAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var auditProcessor) && auditProcessor is not null)
            {
                auditProcessor.Cancel();
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error cancelling audit {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// When no processor is registered, the id is still passed to DisposeAndRemoveRunningAudit,
    /// which clears any zombie counter, and the method returns false. Otherwise the processor's
    /// deletion cancel decides whether release happens now or after its run ends.
    /// </summary>
    public bool TerminateIfRunning(long websiteAuditCrawlId)
    {
        if (!_runningAudits.TryGetValue(websiteAuditCrawlId, out var auditProcessor) || auditProcessor is null)
        {
            DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
            return false;
        }

        return TerminateForDeletion(
            cancelForDeletion: auditProcessor.CancelForDeletion,
            runEnded: auditProcessor.RunEnded,
            release: () => DisposeAndRemoveRunningAudit(websiteAuditCrawlId));
    }

    /// <summary>
    /// Returns true only when the cancel was accepted and release has been deferred. The
    /// continuation uses CancellationToken.None, so it runs whether runEnded completes normally,
    /// faults or is cancelled. It also runs synchronously on the thread that completes runEnded.
    /// When the cancel is refused, release runs immediately and the method returns false.
    /// </summary>
    internal static bool TerminateForDeletion(Func<bool> cancelForDeletion, Task runEnded, Action release)
    {
        if (!cancelForDeletion())
        {
            release();
            return false;
        }

        runEnded.ContinueWith(
            _ => release(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return true;
    }

    /// <summary>
    /// The key snapshot lets processors remove themselves through their events while the loop runs.
    /// Ids that are already gone fail TryGetValue and are skipped, and a failure on one audit does
    /// not stop the others.
    /// </summary>
    public void PauseAll()
    {
        _logger.Warning("Pausing All Audits");
        foreach (var key in _runningAudits.Keys.ToArray())
        {
            try
            {
                if (_runningAudits.TryGetValue(key, out var auditProcessor) && auditProcessor is not null)
                {
                    auditProcessor.Pause();
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error pausing audit {WebsiteAuditCrawlId}", key);
            }
        }

        _logger.Information("PauseAll complete");
    }



    /// <summary>
    /// Unlike PauseAll, this persists the new status of each crawl that was actually paused and
    /// queued. The reason text is passed to each processor unchanged, and an empty string is the
    /// default.
    /// </summary>
    public void PauseAllAndQueue(string reasonForPause = "")
    {
        _logger.Warning("Pausing and Queuing All Audits");

        // Take a snapshot of the running audits
        var auditsToPause = _runningAudits.Keys.ToArray().AsReadOnly();
        _logger.Information("Found {AuditCount} audits to pause and queue", auditsToPause.Count);

        foreach (var key in auditsToPause)
        {
            try
            {
                _logger.Information("Trying to pause and queue audit {Key}", key);

                if (_runningAudits.TryGetValue(key, out var auditProcessor))
                {
                    if (auditProcessor is null)
                    {
                        _logger.Warning("Running website auditor was null");
                        continue;
                    }

                    _logger.Information("Pause and queueing audit crawl id {WebsiteAuditCrawlId}",
                        auditProcessor.WebsiteAuditCrawl.Id);

                    // pauses in memory only; the status is persisted below
                    if (!auditProcessor.PauseAndQueue(reasonForPause))
                    {
                        _logger.Information("Website audit crawl had already ended as {Status}; not queued {WebsiteAuditCrawlId}",
                            auditProcessor.WebsiteAuditCrawl.Status,
                            auditProcessor.WebsiteAuditCrawl.Id);
                        continue;
                    }
                    _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(auditProcessor.WebsiteAuditCrawl));
                    _logger.Information("Website audit crawl paused and queued {WebsiteAuditCrawlId}",
                        auditProcessor.WebsiteAuditCrawl.Id);

                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error pausing and queueing audit {WebsiteAuditCrawlId}", key);
            }
        }

        _logger.Information("PauseAllAndQueue complete");
    }

    public void PauseAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var auditProcessor) && auditProcessor is not null)
            {
                auditProcessor.Pause();
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error pausing audit {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// Asks every live processor to treat the connection as interrupted. Disposal is left to
    /// PauseForConnectDropped or to each processor's ConnectionInterrupted event.
    /// </summary>
    public void InterruptAll()
    {
        foreach (var key in _runningAudits.Keys.ToArray())
        {
            try
            {
                if (_runningAudits.TryGetValue(key, out var auditProcessor) && auditProcessor is not null)
                {
                    auditProcessor.ConnectionInterrupt();
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error interrupting audit {WebsiteAuditCrawlId}", key);
            }
        }
    }

    public void StopAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var auditProcessor) && auditProcessor is not null)
            {
                auditProcessor.Stop();
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error stopping audit {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    public void StopCurrentAuditProcess(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var auditProcessor) && auditProcessor is not null)
            {
                auditProcessor.StopProcess();
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error stopping audit process {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    public void FinishAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var auditProcessor) && auditProcessor is not null)
            {
                auditProcessor.Finish();
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error finishing audit process {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    #region AuditProcessor Event Runners
    /// <summary>
    /// Initializing and Started are subscribed but take no action. Every other lifecycle event ends
    /// in FinaliseWebsiteAuditProcessor.
    /// </summary>
    private void Initializing(WebsiteAuditCrawl websiteAuditCrawl)
    {
    }

    private void Paused(WebsiteAuditCrawl websiteAuditCrawl)
        => FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);

    private void Error(WebsiteAuditCrawl websiteAuditCrawl, Exception exception)
        => FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);

    /// <summary>
    /// Finished, Complete and Stopped pass notifyReportReady as true. Paused, Error, Cancelled and
    /// ConnectionInterrupted pass the default of false.
    /// </summary>
    private void Finished(WebsiteAuditCrawl websiteAuditCrawl)
        => FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id, true);

    private void Complete(WebsiteAuditCrawl websiteAuditCrawl)
        => FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id, true);

    private void Stopped(WebsiteAuditCrawl websiteAuditCrawl)
        => FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id, true);

    private void Started(WebsiteAuditCrawl websiteAuditCrawl)
    {
    }

    private void Cancelled(WebsiteAuditCrawl websiteAuditCrawl)
        => FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);

    private void ConnectionInterrupted(WebsiteAuditCrawl websiteAuditCrawl)
        => FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);

    /// <summary>
    /// Removal and disposal run on a separate thread-pool task, so the processor is not disposed
    /// from inside its own event call. CancellationToken.None lets this cleanup run even after
    /// shutdown has cancelled the service token.
    /// </summary>
    private void FinaliseWebsiteAuditProcessor(long websiteAuditCrawlId, bool notifyReportReady = false)
    {
        Task.Run(() =>
        {
            try
            {
                DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error disposing audit {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            }
        },
        CancellationToken.None);
    }

    #endregion

    #region Checking For and Starting Audits

    /// <summary>
    /// Each tick runs a chain of gates, and the first one that fails saves a queue reason and
    /// returns. The gates are licence, connectivity, Chrome failure, the global pause setting, the
    /// zombie sweep, single-audit desktop mode, capacity, the concurrency limit, a fetched crawl,
    /// the Chrome warm-up, the crawl's thread needs and the Internet check. Only when every gate
    /// passes does it call StartAudit. Every path that gets the semaphore releases it in the
    /// finally.
    /// </summary>
    internal async Task CheckForNewAuditsAsync(CancellationToken cancellationToken)
    {
        if (_applicationClosingDown || cancellationToken.IsCancellationRequested)
            return;

        try
        {
            // Waits at most 100 ms for the semaphore. If a previous tick still holds it, this tick
            // is skipped instead of queuing behind it.
            if (!await _newAuditSemaphore.WaitAsync(100, cancellationToken))
            {
                _logger.Warning("Could not acquire audit semaphore within timeout, skipping this iteration");
                return;
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var checkFailed = false;

        try
        {
            // The check time is saved before the licence gate, so it is still recorded even when
            // the tick goes no further.
            SetLastAuditCheckDate();

            var settings = SettingsHelper.Settings;

            // On cloud IsLicenseValid always returns true. On desktop an invalid licence blocks
            // every start, and the warning is logged once until a tick gets past the connectivity
            // gate and clears the flag.
            if (!IsLicenseValid(settings))
            {
                settings.ReasonForQueuedAudits = "Your license is invalid or has expired. Please ensure you have activated the correct license. If this does not resolve the problem, please email support@vendor.example.";
                SaveSettings(settings, cancellationToken);

                if (!_invalidLicenseWarningLogged)
                {
                    _logger.Warning("Failed Checking New Audits: License is is not valid");
                    _invalidLicenseWarningLogged = true;
                }
                return;
            }

            // This is the connectivity state from the most recent probe, updated on each network
            // change; while it is false, each tick probes again.
            if (!_previouslyConnectedToInternet &&
                InternetConnectivityVerifier.TryToDetectInternetConnectionStatus(Logger))
            {
                _logger.Information("[AuditSchedulerHostedService.CheckForNewAuditsAsync] Internet connection detected.");
                _previouslyConnectedToInternet = true;
                RestartConnectionInterruptedAudits();
            }

            if (!_previouslyConnectedToInternet)
            {
                settings.ReasonForQueuedAudits = "No Internet Connection...please check your internet connection";
                SaveSettings(settings, cancellationToken);
                return;
            }

            // Reaching this point means the licence is valid and the connection is up, so the next
            // licence failure will be logged again.
            _invalidLicenseWarningLogged = false;

            WebsiteAuditCrawl? websiteAuditCrawl = null;
            SetLastAuditCheckDate();

            // When ObserveChrome reports true, the tick stops. Settings are saved on both
            // platforms, but the Chrome failure text is only written into them on desktop.
            if (_queuedAuditStateLog.ObserveChrome(ChromeProcess.FatalChromeLaunchError, ChromeProcess.LastLaunchFailureReason))
            {
                // the queued-audit reason surfaces only on desktop
                if (!DalrotixConfig.IsCloud)
                {
                    settings.ReasonForQueuedAudits = BuildChromeFailureMessage(ChromeProcess.LastLaunchFailureReason);
                }
                SaveSettings(settings, cancellationToken);
                return;
            }

            // The suspend reason is written only when no reason is stored yet, so an existing
            // reason is kept. While the setting is on, no audit starts.
            if (settings.PauseAllAudits)
            {
                if (settings.ReasonForQueuedAudits.IsNullOrEmpty())
                {
                    settings.ReasonForQueuedAudits = "You have selected to suspend Dalrotix from running audits. Audits will start when you resume.";
                    SaveSettings(settings, cancellationToken);
                    _logger.Warning("Audits are currently set to suspended.");
                }

                return;
            }

            // The zombie sweep reads this database count first. The single-audit and concurrency
            // checks further down read the same count.
            var numberOfRunningAuditsInDatabase = GetCountOfRunningAuditsFromDatabase();

            // A true result means at least one zombie processor was disposed on this tick. The
            // tick then ends so that the next one starts from the updated state.
            if (TerminateZombieAudits(numberOfRunningAuditsInDatabase))
                return;

            // On desktop any audit that the database shows as running blocks new starts. Cloud
            // goes on to the capacity and concurrency checks.
            if (numberOfRunningAuditsInDatabase > 0 && !DalrotixConfig.IsCloud)
            {
                return;
            }

            if (cancellationToken.IsCancellationRequested)
                return;

            _maximumAvailableThreads = CrawlerHelper.MaximumThreadsAvailable(_mainDatabaseSession!, CrawlerType.Bot);

            try
            {
                // Called with zero required threads, so only the starting flag, the live-processor
                // count, server mode and concurrent crawling are checked here. If the database
                // shows nothing running, the in-memory processors and the starting flag are
                // cleared, and the tick carries on rather than returning.
                if (!CanStartAudit(out var reason))
                {
                    if (settings.ReasonForQueuedAudits.IsNullOrEmpty())
                    {
                        settings.ReasonForQueuedAudits = reason;
                        SaveSettings(settings, cancellationToken);
                    }

                    if (numberOfRunningAuditsInDatabase > 0)
                    {
                        return;
                    }

                    _logger.Warning("!CanStartAudit AND runningAudits == 0");
                    _isStarting = false;
                    DisposeAndRemoveRunningAudits();
                }

                // Any stored reason is cleared once capacity allows a start, including one just
                // written in the block above. The checks below then set a fresh reason only if
                // they block.
                if (settings.ReasonForQueuedAudits.IsNotNullOrEmpty())
                {
                    settings.ReasonForQueuedAudits = string.Empty;
                    SaveSettings(settings, cancellationToken);
                }

                if (DalrotixConfig.ConcurrentCrawling && DalrotixConfig.ConcurrentCrawlLimit > 0)
                {

                    // The limit applies only when concurrent crawling is on and the limit is
                    // positive. For example, with a limit of 3 and 3 crawls running in the
                    // database, the tick stops and the limit message is saved.
                    if (numberOfRunningAuditsInDatabase >= DalrotixConfig.ConcurrentCrawlLimit)
                    {
                        if (settings.ReasonForQueuedAudits.IsNullOrEmpty())
                        {
                            settings.ReasonForQueuedAudits = $"Maximum number of concurrent audits reached ({DalrotixConfig.ConcurrentCrawlLimit}). New audits will start, once the currently running ones finish.";
                            SaveSettings(settings, cancellationToken);
                        }
                        return;
                    }
                }

                // -1 is passed on desktop and the real running-thread total on cloud. Both go to
                // FetchNextAuditToCrawlQuery along with _maximumAvailableThreads.
                var threadsCurrentlyRunning = -1;
                if (DalrotixConfig.IsCloud)
                {
                    // Only needed to validate max threads
                    threadsCurrentlyRunning = GetRunningWebsiteAuditCrawlThreadCount.GetThreadCount(_mainDatabaseSession!);
                }

                websiteAuditCrawl = FetchNextNewAudit(threadsCurrentlyRunning);

                if (websiteAuditCrawl is null)
                {
                    // A restart is only considered on cloud, and only when the database shows
                    // nothing running and there is nothing to start.
                    if (DalrotixConfig.IsCloud && numberOfRunningAuditsInDatabase == 0)
                    {
                        await RestartApplicationIfRequiredAsync();
                    }
                    return;
                }

                // A Browser crawl is held while Chrome's startup launch has not been attempted.
                // The crawl row is left untouched and only the global reason is set.
                if (ReasonToHoldForChrome(websiteAuditCrawl.Settings.CrawlerType, ChromeProcess.StartupLaunchAttempted) is { } chromeWait)
                {
                    settings.ReasonForQueuedAudits = chromeWait;
                    SaveSettings(settings, cancellationToken);
                    return;
                 }

                if (DalrotixConfig.IsCloud)
                {
                    // Cloud clamps the crawl to the instance's maximum for its crawler type and
                    // persists the new value on both the crawl and its parent audit. For example,
                    // a crawl configured for 40 threads on an instance limited to 25 is saved as
                    // 25 in both places.
                    var instanceMax = CrawlerHelper.MaximumThreads(websiteAuditCrawl.Settings.CrawlerType);
                    if (websiteAuditCrawl.Settings.MaximumNumberThreads > instanceMax)
                    {
                        _logger.Warning(
                            "Crawl {WebsiteAuditCrawlId} has {ConfiguredThreads} threads but instance max is {InstanceMax}. Clamping.",
                            websiteAuditCrawl.Id,
                            websiteAuditCrawl.Settings.MaximumNumberThreads,
                            instanceMax);

                        websiteAuditCrawl.Settings.MaximumNumberThreads = instanceMax;
                        websiteAuditCrawl.Serialize();
                        _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));

                        var websiteAudit = _mainDatabaseSession!.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
                        websiteAudit.DeserializeAll();
                        websiteAudit.Settings.MaximumNumberThreads = instanceMax;
                        websiteAudit.Serialize();
                        _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
                    }
                }

                // Checks again, this time with the crawl's own thread requirement. When it is
                // refused, the crawl is set to Queued and the reason is stored on both the crawl
                // and the global settings.
                if (!CanStartAudit(out var reason2, websiteAuditCrawl.Settings.MaximumNumberThreads, 0))
                {
                    websiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
                    websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    websiteAuditCrawl.ReasonForQueued = reason2;
                    settings.ReasonForQueuedAudits = reason2;
                    SaveSettings(settings, cancellationToken);
                    _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));
                    return;
                }

                // Cloud always counts as connected. On desktop, when ObserveInternet reports true,
                // the crawl is queued with the No Internet reason instead of starting.
                var isConnected = DalrotixConfig.IsCloud || NetworkUtilities.HasInternetConnection();

                if (_queuedAuditStateLog.ObserveInternet(isConnected, websiteAuditCrawl.Id))
                {
                    settings.ReasonForQueuedAudits = "No Internet Connection";
                    SaveSettings(settings, cancellationToken);
                    websiteAuditCrawl.ReasonForQueued = "No Internet Connection";
                    websiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
                    websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));
                    return;
                }

                // A crawl with no stored queue reason clears the global reason, which is set to
                // null here rather than to empty, and its status row is rewritten before it
                // starts.
                if (string.IsNullOrEmpty(websiteAuditCrawl.ReasonForQueued))
                {
                    settings.ReasonForQueuedAudits = null;
                    SaveSettings(settings, cancellationToken);
                    websiteAuditCrawl.ReasonForQueued = null;
                    _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));
                }

                WebsiteAuditorProcessStatisticsCache.ClearIfEmpty();
                // Drops any stuck counter left for this id, so a new run does not inherit earlier
                // sweep observations.
                RemoveZombieAudit(websiteAuditCrawl.Id);
                StartAudit(websiteAuditCrawl);
            }
            catch (AggregateException aggregateException)
            {
                if (websiteAuditCrawl is not null)
                {
                    _logger.Error(aggregateException, "Error starting audit {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
                    websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                    websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    websiteAuditCrawl.Error = "Error starting audit. Please contact support.";
                    websiteAuditCrawl.Serialize();

                    _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
                }
                else if (_checkForNewAuditsFailures.IsFirst())
                {
                    _logger.Error(aggregateException, "Error checking for new audits");
                }
                checkFailed = websiteAuditCrawl is null;
            }
            catch (Exception e)
            {
                if (websiteAuditCrawl is not null)
                {
                    _logger.Error(e, "Error starting audit {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
                    websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                    websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    websiteAuditCrawl.Error = "Error starting audit. Please contact support.";
                    websiteAuditCrawl.Serialize();

                    _mainDatabaseSession!.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
                }
                else if (_checkForNewAuditsFailures.IsFirst())
                {
                    _logger.Error(e, "Error checking for new audits");
                }
                checkFailed = websiteAuditCrawl is null;
            }
        }
        catch (TaskCanceledException)
        {
            // Shutdown path; expected, not a fault.
        }
        catch (InvalidOperationException shutdownException) when (IsShutdown(shutdownException, cancellationToken))
        {
            // The database was torn down mid-tick; expected at shutdown, not a fault.
        }
        catch (Exception e)
        {
            checkFailed = true;
            if (_checkForNewAuditsFailures.IsFirst())
            {
                _logger.Error(e, "Checking for new audits outer exception");
            }
        }
        finally
        {
            _checkForNewAuditsFailures.Completed(checkFailed, _logger);
            _newAuditSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns true for ObjectDisposedException, or for any exception thrown once the token has
    /// been cancelled.
    /// </summary>
    internal static bool IsShutdown(InvalidOperationException exception, CancellationToken cancellationToken)
        => exception is ObjectDisposedException || cancellationToken.IsCancellationRequested;

    /// <summary>
    /// Returns a reason only for the Browser crawler before the first Chrome startup launch
    /// attempt. Every other case returns null, which means no hold.
    /// </summary>
    internal static string? ReasonToHoldForChrome(CrawlerType crawlerType, bool startupLaunchAttempted)
        => crawlerType == CrawlerType.Browser && !startupLaunchAttempted
            ? WaitingForChromeReason
            : null;

    /// <summary>
    /// Writes through the static settings helper, not the SettingsHelper property, and skips the
    /// write entirely once the tick's token has been cancelled.
    /// </summary>
    private static void SaveSettings(Settings settings, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            Core.StaticServiceProvider.Common.SettingsHelper.Save(settings);
        }
    }

    /// <summary>
    /// Reads the current settings from the instance helper each time. The caller must already have
    /// refreshed _maximumAvailableThreads on this tick, because the query receives it.
    /// </summary>
    private WebsiteAuditCrawl? FetchNextNewAudit(int threadsCurrentlyRunning = 0)
    {
        var settings = SettingsHelper.Settings;

        return _mainDatabaseSession!.Query(new FetchNextAuditToCrawlQuery(
            DalrotixConfig,
            settings,
            threadsCurrentlyRunning,
            _maximumAvailableThreads));
    }

    private int GetCountOfRunningAuditsFromDatabase() => _mainDatabaseSession!.Query(new RunningAuditCountQuery());

    private int GetCountOfQueuedAuditsFromDatabase() => _mainDatabaseSession!.Query(new QueuedAuditCountQuery());

    /// <summary>
    /// Runs in a fixed order: Running crawls first, then the single crawl returned by the
    /// interrupted-status query, then the transitional statuses. Each step logs its own errors and
    /// lets the following steps run.
    /// </summary>
    private void UpdateAuditStatuses()
    {
        UpdateAuditsWithRunningStateToResume();
        UpdateAuditsWithInterruptedStateToResume();
        UpdateAuditsStatusesInTransitioningState();     
    }

    /// <summary>
    /// Every ConnectionInterrupted crawl is moved back to Queued with no queue reason. No processor
    /// is started here; the next ticks pick up queued crawls in the usual way.
    /// </summary>
    private void RestartConnectionInterruptedAudits()
    {
        // Requeue any audits that were interrupted by a lost connection
        _mainDatabaseSession!.Execute(@"UPDATE WebsiteAuditCrawl
SET ReasonForQueued = NULL, Status = @Queued
WHERE Status = @ConnectionInterrupted", new
        {
            Queued = WebsiteAuditorStatus.Queued,
            ConnectionInterrupted = WebsiteAuditorStatus.ConnectionInterrupted
        });
    }

    /// <summary>
    /// Crawls still marked Running were cut off with the previous process; each goes to Resuming
    /// the same way an interrupted crawl does.
    /// </summary>
    private void UpdateAuditsWithRunningStateToResume()
    {
        try
        {
            // Imported crawls are excluded. Each Running row found is rewritten as Resuming using
            // the same SQL and parameters as an interrupted crawl.
            var runningCrawls = _mainDatabaseSession!.Query((connection, transaction) => Dapper.SqlMapper.Query<WebsiteAuditCrawl>(connection,
                "SELECT * FROM WebsiteAuditCrawl WHERE Imported = 0 AND Status = @Running",
                new { Running = WebsiteAuditorStatus.Running }, transaction).ToList());
            foreach (var websiteAuditCrawl in runningCrawls)
            {
                _mainDatabaseSession.Execute(ResumeInterruptedAuditSql, ResumeInterruptedAuditParameters(websiteAuditCrawl));
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error resyncing running audit statuses");
        }
    }

    private void UpdateAuditsWithInterruptedStateToResume()
    {
        WebsiteAuditCrawl? websiteAuditCrawl = null;
        try
        {
            // The query returns at most one crawl, so at most one row is moved to Resuming per
            // startup.
            websiteAuditCrawl = _mainDatabaseSession!.Query(new ResyncInterruptedAuditStatusesQuery());
            if (websiteAuditCrawl is not null)
            {
                _mainDatabaseSession.Execute(ResumeInterruptedAuditSql, ResumeInterruptedAuditParameters(websiteAuditCrawl));
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error resyncing recent audit status for {WebsiteAuditCrawlId}", websiteAuditCrawl?.Id);
        }
    }

    /// <summary>
    /// Clears ReasonForQueued, sets Status, and replaces the statistics JSON for a single row
    /// identified by Id.
    /// </summary>
    internal const string ResumeInterruptedAuditSql = @"UPDATE WebsiteAuditCrawl
SET ReasonForQueued = NULL, Status = @Status, SerializedJobProcessStatistics = @SerializedJobProcessStatistics
WHERE Id = @Id";

    /// <summary>
    /// When the crawl has statistics JSON, its JobStatus becomes "Resuming" and it is serialized
    /// again. When it has none, an empty string is written.
    /// </summary>
    internal static object ResumeInterruptedAuditParameters(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var serializedStats = string.Empty;
        if (websiteAuditCrawl.SerializedJobProcessStatistics.IsNotNullOrEmpty())
        {
            var stats = JsonHelper.Deserialize<WebsiteAuditorProcessStatistics>(websiteAuditCrawl.SerializedJobProcessStatistics.AsMemory());
            stats.JobStatus = WebsiteAuditorStatus.Resuming.ToString();
            serializedStats = JsonHelper.Serialize(stats);
        }

        return new
        {
            Status = WebsiteAuditorStatus.Resuming,
            SerializedJobProcessStatistics = serializedStats,
            Id = websiteAuditCrawl.Id
        };
    }

    private void UpdateAuditsStatusesInTransitioningState()
    {
        try
        {
            foreach (var websiteAuditCrawl in _mainDatabaseSession!.Query(new ResyncAuditStatusesFetchAuditsToUpdateStatusQuery()))
            {
                // Transitional statuses are closed out: Initializing becomes Errored, PauseRequested
                // becomes Paused and StopRequested becomes Stopped. Any other status returned is
                // rewritten unchanged, though its statistics JSON is still re-synced.
                switch (websiteAuditCrawl.Status)
                {
                    case WebsiteAuditorStatus.Initializing:
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Errored;
                        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                        LogResyncTransition(_logger, WebsiteAuditorStatus.Initializing, websiteAuditCrawl.Id);
                        break;
                    case WebsiteAuditorStatus.PauseRequested:
                        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Paused;
                        break;
                    case WebsiteAuditorStatus.StopRequested:
                        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Stopped;
                        break;
                }

                // The JobStatus inside the statistics is aligned with the row's possibly rewritten
                // status. A crawl without statistics gets an empty string stored.
                var serializedStats = string.Empty;
                if (websiteAuditCrawl.SerializedJobProcessStatistics.IsNotNullOrEmpty())
                {
                    var stats = JsonHelper.Deserialize<WebsiteAuditorProcessStatistics>(websiteAuditCrawl.SerializedJobProcessStatistics.AsMemory());
                    stats.JobStatus = websiteAuditCrawl.Status.ToString();
                    serializedStats = JsonHelper.Serialize(stats);
                }

                // Unlike the resume SQL, this leaves ReasonForQueued untouched and only updates
                // Status and the statistics JSON.
                var command = @"UPDATE WebsiteAuditCrawl
SET Status = @Status, SerializedJobProcessStatistics = @SerializedJobProcessStatistics
WHERE Id = @Id";

                var parameters = new
                {
                    Status = websiteAuditCrawl.Status,
                    Id = websiteAuditCrawl.Id,
                    SerializedJobProcessStatistics = serializedStats
                };
                _mainDatabaseSession.Execute(command, parameters);
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error resetting stuck audit statuses");
        }
    }

    /// <summary>
    /// Only the Initializing to Errored move is logged. Every other previous status is ignored.
    /// </summary>
    internal static void LogResyncTransition(ILogger logger, WebsiteAuditorStatus previousStatus, long auditId)
    {
        if (previousStatus == WebsiteAuditorStatus.Initializing)
            logger.ForContext("WebsiteAuditCrawlId", auditId).Warning("Setting audit status to Error when resyncing statuses");
    }

    #region Detect Internet Connection Change

    /// <summary>
    /// Connects the static NetworkChange events to the connectivity check. Each time an event
    /// fires, the field's current value is read as the previous state before the probe delegate
    /// overwrites it with the new result.
    /// </summary>
    private void DetectInternetDisconnect()
    {
        SubscribeToNetworkChange(
            OperatingSystem.IsMacOS(),
            () => CheckInternetConnectionAsync(
                _logger,
                _previouslyConnectedToInternet,
                () => _previouslyConnectedToInternet = InternetConnectivityVerifier.TryToDetectInternetConnectionStatus(Logger),
                PauseForConnectDropped,
                RestartConnectionInterruptedAudits),
            handler => NetworkChange.NetworkAddressChanged += handler,
            handler => NetworkChange.NetworkAvailabilityChanged += handler);
    }

    /// <summary>
    /// Exactly one event is subscribed: address changes on macOS, availability changes on every
    /// other platform. The handlers are async void lambdas, so they rely on the callback catching
    /// its own errors.
    /// </summary>
    internal static void SubscribeToNetworkChange(
        bool isMacOS,
        Func<Task> onNetworkChanged,
        Action<NetworkAddressChangedEventHandler> subscribeToAddressChanged,
        Action<NetworkAvailabilityChangedEventHandler> subscribeToAvailabilityChanged)
    {
        // OSX only implements NetworkAddressChanged. Windows/Linux implements both.
        // OSX documentation http://www.mono-project.com/docs/faq/known-issues/networkavailabilitychanged/
        if (isMacOS)
        {
            subscribeToAddressChanged(async (_, _) => await onNetworkChanged());
            return;
        }

        subscribeToAvailabilityChanged(async (_, _) => await onNetworkChanged());
    }

    /// <summary>
    /// Compares the previous state with a fresh probe. Connected then disconnected pauses the
    /// audits. Disconnected then connected requeues interrupted audits. Staying disconnected logs a
    /// warning, and staying connected does nothing. Any exception is logged rather than thrown.
    /// </summary>
    internal static async Task CheckInternetConnectionAsync(
        ILogger logger,
        bool previouslyConnectedToInternet,
        Func<bool> isConnectedToInternetNow,
        Action pauseForConnectDropped,
        Action restartConnectionInterruptedAudits)
    {
        SemaphoreSlim? semaphore = null;
        try
        {
            using var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(35.0));

            semaphore = new SemaphoreSlim(1);
            await semaphore.WaitAsync(cancellationTokenSource.Token);

            var isConnectedToInternetStatus = isConnectedToInternetNow();

            if (!previouslyConnectedToInternet && !isConnectedToInternetStatus)
            {
                logger.Warning("Internet still disconnected.");
                return;
            }

            if (previouslyConnectedToInternet)
            {
                if (isConnectedToInternetStatus) return;

                logger.Warning("Pausing audits. Internet connection dropped.");
                pauseForConnectDropped();
            }
            else
            {
                if (!isConnectedToInternetStatus) return;

                logger.Information("Resuming audits. Internet connection restored.");
                restartConnectionInterruptedAudits();
            }
        }
        catch (Exception exception)
        {
            logger.Error(exception, "Error checking Internet availability");
        }
        finally
        {
            semaphore?.Release();
            semaphore?.Dispose();
        }
    }

    #endregion

    /// <summary>
    /// Returns the number of processors registered in memory, which can differ from the count of
    /// audits running in the database.
    /// </summary>
    public int CountOfAuditsRunningInProcessor() => _runningAudits.Count == 0 ? 0 : _runningAudits.Count;

    /// <summary>
    /// Reports true while a start is under way. Otherwise it is true if any processor is outside
    /// the Finished, Stopped, Interrupted and Errored statuses. A null processor gives a null
    /// status, which matches no case, so it also counts as running.
    /// </summary>
    public bool IsRunning()
    {
        if (_isStarting) return true;
        if (_runningAudits.Count == 0) return false;

        foreach (var auditProcessor in _runningAudits.Values)
        {
            switch (auditProcessor?.Status)
            {
                case WebsiteAuditorStatus.Finished:
                case WebsiteAuditorStatus.Stopped:
                case WebsiteAuditorStatus.Interrupted:
                case WebsiteAuditorStatus.Errored:
                    continue;
            }

            return true;
        }

        return false;
    }

    public IList<long> GetRunningWebsiteAuditCrawlIds()
    {
        return _runningAudits.Keys.ToList();
    }

    /// <summary>
    /// Builds one entry per registered processor, adding an empty entry for a null one so that the
    /// list length matches RunningAudits. Any exception returns Success false with the exception
    /// message.
    /// </summary>
    public AuditingStatus GetRunningProcessorAuditingStatus()
    {
        try
        {
            var auditingStatus = new AuditingStatus
            {
                Success = true,
                RunningAudits = _runningAudits.Count,
                RunningAuditStatuses = new(_runningAudits.Count)
            };

            var queuedAudits = GetCountOfQueuedAuditsFromDatabase();
            auditingStatus.QueuedAudits = queuedAudits;

            // Add data for running audits
            foreach (var auditProcessor in _runningAudits.Values)
            {
                if (auditProcessor == null)
                {
                    auditingStatus.RunningAuditStatuses.Add(new());
                    continue;
                }

                var currentProcessDescription = GetCurrentProcessDescription(auditProcessor.WebsiteAuditCrawl.Id);

                // TotalCount is crawled plus scheduled. For example, 120 crawled and 30 scheduled
                // gives a total of 150.
                var auditStatus = new RunningAuditStatus
                {
                    WebsiteAuditCrawlId = auditProcessor.WebsiteAuditCrawl.Id,
                    Url = auditProcessor.WebsiteAuditCrawl.Url,
                    ProjectName = auditProcessor.WebsiteAudit.Name,
                    Stage = currentProcessDescription,
                    CrawledCount = auditProcessor.WebsiteAuditCrawl.CrawledLog.CrawlCount,
                    QueuedCount = auditProcessor.WebsiteAuditCrawl.CrawledLog.Scheduled,
                    TotalCount = auditProcessor.WebsiteAuditCrawl.CrawledLog.CrawlCount + auditProcessor.WebsiteAuditCrawl.CrawledLog.Scheduled
                };
                auditingStatus.RunningAuditStatuses.Add(auditStatus);
            }

            _logger.Information("Successfully retrieved auditing status with {RunningAudits} running audits and {QueuedAudits} queued audits", auditingStatus.RunningAudits, auditingStatus.QueuedAudits);
            return auditingStatus;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error occurred while getting running processor auditing status");
            return new()
            {
                Success = false,
                Message = "Error Getting Running Processor Auditing Status: " + e.Message
            };
        }
    }

    /// <summary>
    /// The four reasons that point to files being removed or locked get the exclusion-list message
    /// with the data directory. Every other reason gets a platform-dependent message, with Linux
    /// pointing to its system requirements.
    /// </summary>
    private string BuildChromeFailureMessage(LaunchFailureReason reason)
    {
        switch (reason)
        {
            case LaunchFailureReason.AntivirusOrFilesMissing:
            case LaunchFailureReason.AntivirusOrDiskFull:
            case LaunchFailureReason.AntivirusLocked:
            case LaunchFailureReason.FilesQuarantined:
                return $"Dalrotix's browser files keep being removed - likely your antivirus or endpoint protection. Add the Dalrotix data folder ({DalrotixConfig.ApplicationDataDirectory}) to its exclusion list, then restart Dalrotix.";
            default:
                return OperatingSystem.IsLinux()
                    ? $"Chrome Crawler failed to launch. On Linux this usually means required system libraries are missing - see the Linux system requirements in the Dalrotix documentation (https://docs.vendor.example/documentation/) or contact support@vendor.example."
                    : $"Chrome Crawler failed to launch, please restart your computer.";
        }
    }

    /// <summary>
    /// Reads from the statistics cache. Errors are logged and return null, so building the status
    /// report never fails on this step.
    /// </summary>
    private string? GetCurrentProcessDescription(long websiteAuditCrawlId)
    {
        try
        {
            return DescribeCurrentProcess(WebsiteAuditorProcessStatisticsCache.Get(websiteAuditCrawlId));
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error getting current process description for {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            return null;
        }
    }

    /// <summary>
    /// The loop takes the last started entry before the first unstarted one. For example, started,
    /// started, not started, started gives index 1. When the first entry has not started, index 0
    /// is still used, and an empty or missing list returns null.
    /// </summary>
    internal static string? DescribeCurrentProcess(WebsiteAuditorProcessStatistics? websiteAuditorProcessStatistics)
    {
        var statistics = websiteAuditorProcessStatistics?.ProcessStatistics;
        if (statistics is null || statistics.Count == 0)
        {
            return null;
        }

        // The furthest process that has started.
        var currentIndex = 0;
        for (var i = 0; i < statistics.Count; i++)
        {
            if (!statistics[i].IsStarted)
            {
                break;
            }
            currentIndex = i;
        }

        var clickDescription = statistics[currentIndex].Description;

        return clickDescription switch
        {
            "Crawl Progress" => "Crawling Website",
            _ => clickDescription
        };
    }

    /// <summary>
    /// The checks run in order: a start in progress, then no live processors (which allows the
    /// start), then desktop mode, then concurrent crawling off, and finally thread need against
    /// _maximumAvailableThreads. For example, a crawl needing 16 threads with 10 available is
    /// refused, and the message wording depends on whether one or several audits are running.
    /// threadsCurrentlyRunning is only logged.
    /// </summary>
    public bool CanStartAudit(out string? reason, int websiteAuditCrawlRequiredMaxThreads = 0, int threadsCurrentlyRunning = 0)
    {
        reason = null;

        if (_isStarting)
        {
            reason = "An audit is in the process of starting.";
            _logger.Information("CanStartAudit: {CanStartAudit} - {Reason}", false, reason);
            return false;
        }

        if (_runningAudits.Count == 0)
        {
            return true;
        }

        if (!IsServer())
        {
            reason = "An audit is currently running, new audits will run once it is completed.";
            _logger.Information("CanStartAudit: {CanStartAudit} - Running audits and not Server/Cloud", false);
            return false;
        }

        if (!DalrotixConfig.ConcurrentCrawling)
        {
            reason = "An audit is currently running. Queued audits will start once this audit completes. To enable concurrent audits, update the server settings.";
            _logger.Information("CanStartAudit: {CanStartAudit} - Concurrent crawling not enabled", false);
            return false;
        }

        if (websiteAuditCrawlRequiredMaxThreads <= _maximumAvailableThreads)
        {
            return true;
        }

        if (_runningAudits.Count == 1)
        {
            reason = "The server does not have enough threads available to run another audit. Queued audits will start once the running audit completes.";
        }
        else
        {
            reason = "The server does not have enough threads available to run another audit. Queued audits will start once the running audits complete.";
        }

        _logger.Information(
            "CanStartAudit: {CanStartAudit} - Threads required are above maximum available threads. Threads for crawl: {ThreadsForCrawl}. Threads Running: {ThreadsRunning}. Maximum available threads: {MaximumAvailableThreads}.",
            false,
            websiteAuditCrawlRequiredMaxThreads,
            threadsCurrentlyRunning,
            _maximumAvailableThreads);
        return false;
    }

    private bool IsServer() => DalrotixConfig.IsCloud;

    #region zombie audits

    /// <summary>
    /// When both the database and memory show nothing, the sweep does nothing. Otherwise each live
    /// processor is compared with its database row, and stuck or finished ones are disposed, or
    /// paused or stopped in the database. A true result tells the caller to end the tick.
    /// </summary>
    private bool TerminateZombieAudits(int numberOfRunningAuditsInDatabase)
    {
        try
        {
            var numberOfAuditsRunningInProcessor = CountOfAuditsRunningInProcessor();
            if (NothingToTerminate(numberOfRunningAuditsInDatabase, numberOfAuditsRunningInProcessor, _terminateZombieAuditsFailures, _logger))
            {
                return false;
            }

            var disposed = false;

            // Take a snapshot of the running audits
            var auditsToTerminate = _runningAudits.ToImmutableDictionary();

            foreach (var websiteAuditCrawlId in auditsToTerminate.Keys)
            {
                var dbWebsiteAuditCrawl = _mainDatabaseSession!.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

                // Not found
                if (dbWebsiteAuditCrawl is null || dbWebsiteAuditCrawl.Id == 0)
                {
                    _logger.Information("Terminate Zombie Audits: Database did not return a WebsiteAuditCrawl. WebsiteAuditCrawlId {WebsiteAuditCrawlId}", websiteAuditCrawlId);
                    disposed = true;
                    DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                    continue;
                }
                dbWebsiteAuditCrawl.DeserializeAll();

                // A processor that reports itself stopped skips the status switch below and is
                // disposed after the one-hour limit, whatever its database status.
                var isStopped = auditsToTerminate[websiteAuditCrawlId].IsStopped;

                if (!isStopped)
                {
                    switch (dbWebsiteAuditCrawl.Status)
                    {
                        // Running in the database means the processor is healthy, so its stuck
                        // counter is reset. Statuses not listed in this switch leave the counter
                        // unchanged.
                        case WebsiteAuditorStatus.Running:
                            RemoveZombieAudit(websiteAuditCrawlId);
                            break;
                        case WebsiteAuditorStatus.Initializing:
                        case WebsiteAuditorStatus.Creating:
                        case WebsiteAuditorStatus.Queued:
                        case WebsiteAuditorStatus.Scheduled:
                        case WebsiteAuditorStatus.Starting:
                        case WebsiteAuditorStatus.Resuming:
                        // Starting, queued and resuming states get the twelve-hour limit. Once it
                        // is passed, the row is saved as Paused with a failed-to-start reason.
                        case WebsiteAuditorStatus.ResumeRequested:
                            {
                                disposed = DisposeZombieAuditIfStuckForMoreThanAllowedTime(dbWebsiteAuditCrawl, MaximumTimeAResumingAuditCanBeStuckForSeconds);
                                if (disposed)
                                {
                                    _logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                        .ForContext("WebsiteAuditId", dbWebsiteAuditCrawl.WebsiteAuditId)
                                        .ForContext("Url", dbWebsiteAuditCrawl.Url)
                                        .ForContext("Status", dbWebsiteAuditCrawl.Status)
                                        .Warning("Terminate Zombie Audits: Pausing Zombie Audit");
                                    dbWebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                                    dbWebsiteAuditCrawl.Status = WebsiteAuditorStatus.Paused;
                                    dbWebsiteAuditCrawl.PausedReason = "Audit failed to start when requested.";
                                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(dbWebsiteAuditCrawl));
                                }
                            }
                            break;
                        case WebsiteAuditorStatus.StopRequested:
                            {
                                disposed = DisposeZombieAuditIfStuckForMoreThanAllowedTime(dbWebsiteAuditCrawl, MaximumTimeAnAuditCanBeStuckForSeconds);
                                if (disposed)
                                {
                                    _logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                        .ForContext("WebsiteAuditId", dbWebsiteAuditCrawl.WebsiteAuditId)
                                        .ForContext("Url", dbWebsiteAuditCrawl.Url)
                                        .ForContext("Status", dbWebsiteAuditCrawl.Status)
                                        .Warning("Terminate Zombie Audits: Stopped Zombie Audit");
                                    dbWebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                                    dbWebsiteAuditCrawl.Status = WebsiteAuditorStatus.Stopped;
                                    dbWebsiteAuditCrawl.StoppedReason = "Audit failed to stop when requested.";
                                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(dbWebsiteAuditCrawl));
                                }
                            }
                            break;
                        case WebsiteAuditorStatus.PauseRequested:
                            {
                                disposed = DisposeZombieAuditIfStuckForMoreThanAllowedTime(dbWebsiteAuditCrawl, MaximumTimeAnAuditCanBeStuckForSeconds);
                                if (disposed)
                                {
                                    _logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                        .ForContext("WebsiteAuditId", dbWebsiteAuditCrawl.WebsiteAuditId)
                                        .ForContext("Url", dbWebsiteAuditCrawl.Url)
                                        .ForContext("Status", dbWebsiteAuditCrawl.Status)
                                        .Warning("Terminate Zombie Audits: Paused Zombie Audit");
                                    dbWebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                                    dbWebsiteAuditCrawl.Status = WebsiteAuditorStatus.Paused;
                                    dbWebsiteAuditCrawl.StoppedReason = "Audit failed to pause when requested.";
                                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(dbWebsiteAuditCrawl));
                                }
                            }
                            break;
                        case WebsiteAuditorStatus.Interrupted:
                        // Interrupted crawls are disposed after the one-hour limit without writing
                        // a new database status.
                        case WebsiteAuditorStatus.ConnectionInterrupted:
                            {
                                disposed = DisposeZombieAuditIfStuckForMoreThanAllowedTime(dbWebsiteAuditCrawl, MaximumTimeAnAuditCanBeStuckForSeconds);
                                if (disposed)
                                {
                                    _logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                        .ForContext("WebsiteAuditId", dbWebsiteAuditCrawl.WebsiteAuditId)
                                        .ForContext("Url", dbWebsiteAuditCrawl.Url)
                                        .ForContext("Status", dbWebsiteAuditCrawl.Status)
                                        .Warning("Terminate Zombie Audits: Disposing Interrupted Zombie Audit");

                                    DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                                }
                            }
                            break;
                        case WebsiteAuditorStatus.Paused:
                        case WebsiteAuditorStatus.Finished:
                        case WebsiteAuditorStatus.Stopped:
                        // The database already shows an end state while the processor is still
                        // registered, so it is disposed at once, with no waiting period.
                        case WebsiteAuditorStatus.Errored:
                            {
                                _logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                    .ForContext("WebsiteAuditId", dbWebsiteAuditCrawl.WebsiteAuditId)
                                    .ForContext("Url", dbWebsiteAuditCrawl.Url)
                                    .ForContext("Status", dbWebsiteAuditCrawl.Status)
                                    .Warning("Terminate Zombie Audits: Disposing {Status} Zombie Audit", dbWebsiteAuditCrawl.Status);
                                DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                                disposed = true;
                            }
                            break;
                    }
                }
                else
                {
                    disposed = DisposeZombieAuditIfStuckForMoreThanAllowedTime(dbWebsiteAuditCrawl, MaximumTimeAnAuditCanBeStuckForSeconds);
                    if (disposed)
                    {
                        _logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                            .ForContext("WebsiteAuditId", dbWebsiteAuditCrawl.WebsiteAuditId)
                            .ForContext("Url", dbWebsiteAuditCrawl.Url)
                            .ForContext("Status", dbWebsiteAuditCrawl.Status)
                            .Warning("Terminate Zombie Audits: Disposing Already Stopped Zombie Audit");
                        DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                    }
                }
            }
            _terminateZombieAuditsFailures.Succeeded(_logger);
            return disposed;
        }
        catch (Exception exception)
        {
            if (_terminateZombieAuditsFailures.IsFirst())
            {
                _logger.Error(exception, "Terminate Zombie Audits: Error Whilst Terminating Zombie Audits");
            }
        }

        return false;
    }


    /// <summary>
    /// Returns true only when both counts are zero. That case is recorded as a success on the
    /// tracker so that any run of sweep failures is closed.
    /// </summary>
    internal static bool NothingToTerminate(int numberOfRunningAuditsInDatabase, int numberOfAuditsRunningInProcessor, RepeatedFailure failures, Serilog.ILogger logger)
    {
        if (numberOfRunningAuditsInDatabase != 0 || numberOfAuditsRunningInProcessor != 0)
        {
            return false;
        }

        // Nothing running is a successful observation.
        failures.Succeeded(logger);
        return true;
    }

    /// <summary>
    /// Clears the stuck counter for one id. An absent id is a no-op.
    /// </summary>
    public void RemoveZombieAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (!_stuckWebsiteAuditProcessors.ContainsKey(websiteAuditCrawlId))
            {
                return;
            }

            _stuckWebsiteAuditProcessors.Remove(websiteAuditCrawlId);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Terminate Zombie Audits: Error Check If Audit is Stuck {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// If the WebsiteAuditCrawl has been stuck for more than a given amount of time, (in Seconds) the audit will be closed and the resources will be freed
    /// </summary>
    private bool DisposeZombieAuditIfStuckForMoreThanAllowedTime(WebsiteAuditCrawl websiteAuditCrawl, int maximumTimeAnAuditCanBeStuckForSeconds)
    {
        try
        {
            if (_stuckWebsiteAuditProcessors.TryGetValue(websiteAuditCrawl.Id, out var minutesStuck))
            {
                // the number of seconds the audit has been stuck for is greater than our threshold, terminate
                if (minutesStuck * NumberOfSecondsToCheckForNewAudits > maximumTimeAnAuditCanBeStuckForSeconds)
                {
                    _logger.ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
                        .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                        .ForContext("Url", websiteAuditCrawl.Url)
                        .ForContext("Status", websiteAuditCrawl.Status)
                        .Warning("Terminate Zombie Audits: Disposing audit that has been Stuck for more than {Seconds} seconds", maximumTimeAnAuditCanBeStuckForSeconds);
                    DisposeAndRemoveRunningAudit(websiteAuditCrawl.Id);
                    return true;
                }

                // add another to the counter
                _stuckWebsiteAuditProcessors[websiteAuditCrawl.Id] += 1;
            }
            else
            {
                // add this WebsiteAuditCrawl to the list, they'll be terminated if they are still stuck when the next new audit check runs
                _stuckWebsiteAuditProcessors.Add(websiteAuditCrawl.Id, 1);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Terminate Zombie Audits: Error Check If Audit is Stuck {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
        }

        return false;
    }

    #endregion

    /// <summary>
    /// Cloud always passes. Desktop resolves the licence context from a new scope for each check.
    /// </summary>
    private bool IsLicenseValid(Settings settings)
    {
        if (DalrotixConfig.IsCloud)
        {
            return true;
        }

        using var scope = _serviceScopeFactory.CreateScope();
        var licenseClientContext = scope.ServiceProvider.GetRequiredService<ILicenseClientContext>();

        return EvaluateLicenseValidity(licenseClientContext, settings, DalrotixConfig.IsDesktop);
    }

    /// <summary>
    /// A licence passes only when the licence check did not fail, the licence is not expired, it is
    /// not a trial (checked on both the cached and the fetched licence), a user id is set, the type
    /// fits desktop or cloud, and the machine status is Perpetual or Use. A null machine record
    /// fails.
    /// </summary>
    internal static bool EvaluateLicenseValidity(ILicenseClientContext licenseClientContext, Settings settings, bool isDesktop)
    {
        if (settings.LicenseCheckFailed
            || licenseClientContext.SubscriptionLicense.Expired
            || licenseClientContext.SubscriptionLicense.Type == LicenseType.Trial
            || settings.UserId is null or 0)
        {
            return false;
        }

        var subscriptionLicense = licenseClientContext.GetSubscriptionLicense();

        if (subscriptionLicense.Type == LicenseType.Trial)
        {
            return false;
        }

        // Check license type compatibility with environment
        if (isDesktop)
        {
            // Desktop (Home) requires Desktop-compatible license types
            if (subscriptionLicense.Type is not (LicenseType.Desktop or LicenseType.DesktopLegacy
                or LicenseType.ProV4 or LicenseType.NetworkLegacy or LicenseType.Internal))
            {
                return false;
            }
        }
        else
        {
            // Cloud requires Cloud license type
            if (subscriptionLicense.Type != LicenseType.Cloud)
            {
                return false;
            }
        }

        var userMachineLicenseData = licenseClientContext.UserMachineLicenseData;
        if (userMachineLicenseData is null)
        {
            return false;
        }

        if (userMachineLicenseData.UserMachineStatus is UserMachineStatus.Perpetual or UserMachineStatus.Use)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Idempotent through _disposed. Cancelling the token source stops queued StartAudit tasks from
    /// starting, disposing the semaphore makes later checks return early, and errors from the
    /// cleanup steps are ignored.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _newAuditSemaphore?.Dispose();
        }
        catch { /* Ignore already disposed*/ }

        base.Dispose();
    }

    /// <summary>
    /// Iterates over a snapshot of keys because each call removes an entry from the map.
    /// </summary>
    private void DisposeAndRemoveRunningAudits()
    {
        // Create a snapshot of the running audits
        var auditsToDispose = _runningAudits.Keys.ToArray();

        foreach (var websiteAuditCrawlId in auditsToDispose)
        {
            DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// TryRemove guarantees only one caller gets and disposes a given processor. The handlers are
    /// detached before Dispose so that no later event re-enters the scheduler, and the stuck
    /// counter is cleared even when no processor was registered.
    /// </summary>
    private void DisposeAndRemoveRunningAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryRemove(websiteAuditCrawlId, out var auditProcessor))
            {
                auditProcessor.Initializing -= Initializing;
                auditProcessor.Paused -= Paused;
                auditProcessor.Cancelled -= Cancelled;
                auditProcessor.ConnectionInterrupted -= ConnectionInterrupted;
                auditProcessor.Started -= Started;
                auditProcessor.Stopped -= Stopped;
                auditProcessor.Finished -= Finished;
                auditProcessor.Complete -= Complete;
                auditProcessor.Error -= Error;

                auditProcessor.Dispose();
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Error stopping audit {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }

        RemoveZombieAudit(websiteAuditCrawlId);
    }
    #endregion
}
