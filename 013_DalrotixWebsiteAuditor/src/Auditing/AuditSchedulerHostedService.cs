/*
 * Runs as a hosted background service that, every five seconds, decides whether one queued website
 * audit crawl may start, then builds and tracks a processor for it. StartAsync prepares the shared
 * database session and a network-change handler. ExecuteAsync first repairs crawl statuses left by
 * a crash, then loops over CheckForNewAuditsAsync, which passes each crawl through license,
 * connectivity, browser, suspension, zombie and capacity gates in a fixed order. Running
 * processors live in a map keyed by crawl id; their lifecycle events and the public pause, stop
 * and cancel methods remove and dispose them. A second map counts how many passes each crawl has
 * looked stuck.
 */
#nullable enable

using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Auditing;

public sealed partial class AuditSchedulerHostedService : BackgroundService
{
    /// <summary>
    /// Sets the tick interval of the periodic timer in ExecuteAsync. It is also the multiplier that
    /// turns a crawl's stuck-check count into approximate seconds in
    /// DisposeZombieAuditIfStuckForMoreThanAllowedTime, so changing it changes both the polling
    /// rate and how soon stuck crawls are disposed.
    /// </summary>
    private const int NumberOfSecondsToCheckForNewAudits = 5;
    /// <summary>
    /// Limit used when a processor is stopped or its row is Stopping, Pausing, Interrupted or
    /// ConnectionInterrupted. With a 5-second tick, the count must exceed 720 checks. The first
    /// sighting stores 1, so disposal happens on the 722nd consecutive check, a little over an hour
    /// of ticks that reach the zombie pass.
    /// </summary>
    private const int MaximumTimeAnAuditCanBeStuckForSeconds = 3600; // 1 hour
    /// <summary>
    /// Longer limit used for live processors whose row is Running, New, Queued, Starting,
    /// Initializing, Resuming or Restarting. 43200 / 5 means the count must exceed 8640 checks
    /// before such a processor is disposed.
    /// </summary>
    private const int MaximumTimeAResumingAuditCanBeStuckForSeconds = 43200; // 12 hour

    /// <summary>
    /// Re-read from the database on each pass of CheckForNewAuditsAsync that gets past the zombie
    /// and desktop-busy checks. It is zero until the first such pass.
    /// </summary>
    public int MaximumAvailableThreads => _maximumAvailableThreads;
    public ILokiLogger Logger { get; }
    public DalrotixConfig DalrotixConfig { get; }
    /// <summary>
    /// Unlike the other services resolved in the constructor, this one can be replaced after
    /// construction. Its Settings object is read, and often saved, on every scheduling pass.
    /// </summary>
    public SettingsHelper SettingsHelper { get; set; }

    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IApplicationRestartService _applicationRestartService;

    /// <summary>
    /// Lets only one scheduling pass run at a time. A pass that cannot enter within 100 ms is
    /// skipped rather than queued behind the running one. Dispose disposes it, which is why waiting
    /// on it can throw ObjectDisposedException during shutdown.
    /// </summary>
    private readonly SemaphoreSlim _newAuditSemaphore = new(1, 1);
    /// <summary>
    /// Maps a crawl id to the processor working on it. Adds, removals and snapshot copies lock on
    /// this dictionary itself. Loops iterate over copied id or processor arrays, so disposal can
    /// remove entries while they run.
    /// </summary>
    private readonly Dictionary<long, WebsiteAuditProcessor> _runningAudits = [];
    /// <summary>
    /// Maps a crawl id to the number of zombie passes that found it in a suspect state.
    /// RemoveZombieAudit resets it when the crawl is seen Started, is about to be started, or is
    /// disposed.
    /// </summary>
    private readonly Dictionary<long, int> _stuckWebsiteAuditProcessors = [];

    /// <summary>
    /// This starts true and is overwritten in the constructor by a live connectivity probe; while
    /// false, each tick probes again and stops before looking for work unless that probe succeeds.
    /// </summary>
    private bool _previouslyConnectedToInternet = true;
    /// <summary>
    /// Set once by Dispose. After that, Dispose and StopAsync return at once and IsServiceHealthy
    /// ends the tick loop.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// A writeable session created in Initialize and shared by every query and command in this
    /// class. That includes the ones run from StartAudit's thread-pool task and from the
    /// network-change handler.
    /// </summary>
    private MainDatabaseSession _mainDatabaseSession;
    /// <summary>
    /// Owned here and cancelled in Dispose. Its token is passed to the Task.Run in StartAudit, so a
    /// start that the thread pool has not yet picked up never runs once this is cancelled.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private CancellationToken _cancellationToken;
    /// <summary>
    /// Limits the invalid-license warning to one log line per outage. It is cleared once a pass
    /// finds the license valid and the connection up.
    /// </summary>
    private bool _invalidLicenseWarningLogged;
    /// <summary>
    /// True from construction until ExecuteAsync begins, and again while StartAudit brings up a
    /// processor. While it is set, CanStartAudit refuses every start and IsRunning reports true.
    /// </summary>
    private bool _isStarting;
    private int _maximumAvailableThreads;
    /// <summary>
    /// Set by StopAsync and Stop. IsServiceHealthy and the top of CheckForNewAuditsAsync both check
    /// it, so no new work begins while the host shuts down.
    /// </summary>
    private bool _applicationClosingDown;

    /// <summary>
    /// Resolves its collaborators from a short-lived scope that is disposed when the constructor
    /// returns. The stored logger, config, settings helper and restart service references therefore
    /// rely on those services outliving that scope. The starting flag is raised here so
    /// CanStartAudit refuses until ExecuteAsync has resynced statuses.
    /// </summary>
    public AuditSchedulerHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _isStarting = true;

        using var scope = _serviceScopeFactory.CreateScope();
        Logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>();
        DalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();
        SettingsHelper = scope.ServiceProvider.GetRequiredService<SettingsHelper>();
        _applicationRestartService = scope.ServiceProvider.GetRequiredService<IApplicationRestartService>();
        // If this probe finds no connection, each scheduling pass exits early with a no-connection
        // reason. This continues until a later probe in a pass, or a network-change event, reports
        // the connection as back.
        _previouslyConnectedToInternet = InternetConnectivityVerifier.TryToDetectInternetConnectionStatus(Logger);
    }

    /// <summary>
    /// Initialize must run before the base class starts ExecuteAsync, because the scheduling loop
    /// and StartAudit use the database session and cancellation token it creates. The
    /// network-change handler is attached on each call.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        Logger.Information("[AuditSchedulerHostedService.StartAsync] Audit Scheduler Starting.");
        Initialize();
        DetectInternetDisconnect();
        return base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// The closing flag makes IsServiceHealthy false, so the tick loop stops at its next check.
    /// base.StopAsync then cancels the stopping token and waits for ExecuteAsync. Running
    /// processors are neither paused nor disposed here.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        try
        {
            Logger.Information("[AuditSchedulerHostedService.StopAsync] Audit Scheduler Stopping.");
            _applicationClosingDown = true;
            return base.StopAsync(cancellationToken);
        }
        finally
        {
            Logger.Information("[AuditSchedulerHostedService.StopAsync] Audit Scheduler Stopped.");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields at once so the host's start is not held up by the synchronous status resync
        // below. BackgroundService runs ExecuteAsync inline until the first incomplete await.
        await Task.Yield();

        Logger.Information("[AuditSchedulerHostedService.ExecuteAsync] Audit Scheduler Started");

        _isStarting = false;
        // Repairs crawl statuses before any scheduling happens, so the first pass counts
        // consistent rows. The starting flag is cleared just before this, which lets CanStartAudit
        // pass from here on.
        UpdateAuditStatuses();
        SetLastAuditCheckDate();

        // The first tick fires five seconds after this point, not immediately. When stoppingToken
        // is cancelled, WaitForNextTickAsync throws OperationCanceledException, which the catch
        // below logs and ends on.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(NumberOfSecondsToCheckForNewAudits));
        try
        {
            // The loop also ends once the service is disposed or closing down. After that,
            // scheduling resumes only when the service is started again.
            while (await timer.WaitForNextTickAsync(stoppingToken) &&
                   !stoppingToken.IsCancellationRequested &&
                   IsServiceHealthy())
            {
                // A failure in the overdue-restart log is contained here, so it never skips the
                // audit check that follows on the same tick.
                try
                {
                    _applicationRestartService.LogIfOverdue(DalrotixConfig.ApplicationStartTime);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[AuditSchedulerHostedService.ExecuteAsync] Error calling LogIfOverdue");
                }
                // This is awaited before the next tick is awaited, so passes from this loop never
                // overlap. The semaphore inside also guards against calls from elsewhere.
                await CheckForNewAuditsAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Information("[AuditSchedulerHostedService.ExecuteAsync] Audit Scheduler was cancelled.");
        }
        catch (ObjectDisposedException)
        {
            //deliberately ignored
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditSchedulerHostedService.ExecuteAsync] Audit Scheduler has errored.");
        }

        Logger.Warning("[AuditSchedulerHostedService.ExecuteAsync] Audit Scheduler Stopped");
    }

    /// <summary>
    /// Only called from CheckForNewAuditsAsync, on cloud, when no crawl is waiting and the database
    /// shows none running. It passes the start time and the in-memory processor count. Any
    /// exception is logged and never stops the pass.
    /// </summary>
    private async Task RestartApplicationIfRequiredAsync()
    {
        try
        {
            await _applicationRestartService.RestartIfRequiredAsync(DalrotixConfig.ApplicationStartTime, _runningAudits.Count);
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.RestartApplicationIfRequiredAsync] Error calling RestartIfRequiredAsync");
        }
    }

    /// <summary>
    /// Creates the session and cancellation source that the rest of the class reads through fields.
    /// It is called from StartAsync, so those fields are null until the service is started.
    /// </summary>
    private void Initialize()
    {
        _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();

        _cancellationTokenSource = new CancellationTokenSource();
        _cancellationToken = _cancellationTokenSource.Token;
        
        HintIndexManager.Initialize(Logger);
    }

    /// <summary>
    /// Health here only means not disposed and not closing down. Database and network state play no
    /// part.
    /// </summary>
    private bool IsServiceHealthy()
    {
        if (_disposed || _applicationClosingDown)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike StopAsync, this disposes at once: pending starts are cancelled and the pass semaphore
    /// is disposed. The tick loop ends at its next health check.
    /// </summary>
    public void Stop()
    {
        _applicationClosingDown = true;
        Dispose();
    }

    /// <summary>
    /// Signals each processor that the connection was interrupted, then disposes and removes all of
    /// them, whether or not the signal succeeded. Handlers are detached before each Dispose, so
    /// events a processor raises afterwards no longer reach this class.
    /// </summary>
    public void PauseForConnectDropped()
    {
        InterruptAll();
        DisposeAndRemoveRunningAudits();
    }

    /// <summary>
    /// Saved once at startup and at the start of each pass, and again in a pass that passes the
    /// connectivity check. The stored time shows when the scheduler last ran, whether or not it
    /// found work.
    /// </summary>
    private void SetLastAuditCheckDate()
    {
        SettingsHelper.SaveLastNewAuditCheck();
    }

    /// <summary>
    /// Runs on the caller's thread up to the Task.Run. Before any processor exists, it rejects id
    /// 0, clamps threads on cloud, and marks both the parent audit and the crawl Initializing in
    /// the database. The processor is then built, wired and started on a thread-pool task. It is
    /// only added to the running map after Start returns.
    /// </summary>
    public void StartAudit(WebsiteAuditCrawl websiteAuditCrawl)
    {
        if (websiteAuditCrawl.Id == 0)
        {
            Logger.Error("[AuditSchedulerHostedService.StartAudit] Error starting audit. WebsiteAuditCrawlId is 0.");
            return;
        }

        // On cloud, the requested threads are lowered to what this crawler type may use. For
        // example, a request of 20 with 12 available becomes 12 in the settings that the processor
        // is built with.
        if (IsServer())
        {
            var maximumThreadsForCrawlerType = CrawlerHelper.MaximumThreadsAvailable(_mainDatabaseSession, websiteAuditCrawl.Settings.CrawlerType);
            if (websiteAuditCrawl.Settings.MaximumNumberThreads > maximumThreadsForCrawlerType)
            {
                websiteAuditCrawl.Settings.MaximumNumberThreads = maximumThreadsForCrawlerType;
            }
        }

        // Both the audit and crawl rows are set to Initializing here, before the start task is
        // queued. If the start later fails, the catch blocks move both of them to Error.
        var audit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
        audit.LatestStatus = WebsiteAuditorStatus.Initializing;
        _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(audit));

        websiteAuditCrawl.Status = WebsiteAuditorStatus.Initializing;
        websiteAuditCrawl.SavedStatusAt = DateTime.Now;

        _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));

        try
        {
            // Kept true while the processor is created, so CanStartAudit refuses further starts
            // and IsRunning reports busy.
            _isStarting = true;

            // Uses the service's own token. If Dispose cancels it before the thread pool runs the
            // task, the body never executes.
            _ = Task.Run(() =>
               {
                   // Every log line from this processor carries the project name, both ids, the
                   // URL and a crawler label. Any crawler type other than Basic gets the browser
                   // label.
                   var auditLogger = Logger.ForContext("WebsiteAuditProject", audit?.Name)
                       .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                       .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
                       .ForContext("WebsiteAuditUrl", websiteAuditCrawl.Url)
                       .ForContext("WebsiteAuditCrawler", websiteAuditCrawl.Settings.CrawlerType == CrawlerType.Basic ? "HTML" : "Chrome");

                   try
                   {
                       var subscriptionLicense =
                           Dalrotix.Core.StaticServiceProvider.Common.LicenseClientContext.GetSubscriptionLicense();

                       var databaseProcess = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, auditLogger);
                       var websiteAuditProcessor = new WebsiteAuditProcessor(websiteAuditCrawl, DalrotixConfig,
                           subscriptionLicense, _mainDatabaseSession, databaseProcess, auditLogger);

                       // Handlers are attached before Start so that events raised during Start are
                       // not missed. Every event except Initializing and Started ends in
                       // FinaliseWebsiteAuditProcessor, which removes the processor again.
                       websiteAuditProcessor.Initializing += Initializing;
                       websiteAuditProcessor.Paused += Paused;
                       websiteAuditProcessor.Cancelled += Cancelled;
                       websiteAuditProcessor.ConnectionInterrupted += ConnectionInterrupted;
                       websiteAuditProcessor.Started += Started;
                       websiteAuditProcessor.Stopped += Stopped;
                       websiteAuditProcessor.Finished += Finished;
                       websiteAuditProcessor.Complete += Complete;
                       websiteAuditProcessor.Error += Error;

                       websiteAuditProcessor.Start();

                       // Any processor already registered under this crawl id is detached and
                       // disposed first. This also stops Dictionary.Add below from throwing on a
                       // duplicate key.
                       DisposeAndRemoveRunningAudit(websiteAuditCrawl.Id);
                       lock (_runningAudits)
                       {
                           _runningAudits.Add(websiteAuditCrawl.Id, websiteAuditProcessor);
                       }
                       _isStarting = false;
                   }
                   catch (Exception e)
                   {
                       // A failure anywhere in building or starting the processor marks the crawl
                       // Error with a user-facing message and persists it. The parent audit is
                       // also marked Error when it was found.
                       auditLogger.Fatal(e, "[AuditFailure] Error starting audit.");
                       websiteAuditCrawl.Status = WebsiteAuditorStatus.Error;
                       websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                       websiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
                       websiteAuditCrawl.Serialize();
                       _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

                       if (audit != null)
                       {
                           audit.LatestStatus = WebsiteAuditorStatus.Error;
                           _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(audit));
                       }
                   }
                   finally
                   {
                       // Cleared in every outcome, so a failed start never leaves CanStartAudit
                       // refusing forever.
                       _isStarting = false;
                   }
               },
               _cancellationToken);
        }
        catch (Exception e)
        {
            // Reached only if queuing the task itself throws, because exceptions inside the task
            // are handled by the inner catch. The same Error marking is applied, and any entry
            // under this id is dropped from the running map.
            _isStarting = false;
            websiteAuditCrawl.Status = WebsiteAuditorStatus.Error;
            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
            websiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
            websiteAuditCrawl.Serialize();
            _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

            audit.LatestStatus = WebsiteAuditorStatus.Error;
            _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(audit));
            Logger
                .ForContext("WebsiteCrawlAuditId", websiteAuditCrawl.Id)
                .ForContext("Url", websiteAuditCrawl.Url)
                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                .ForContext("Project", audit?.Name)
                .Fatal(e, "[AuditFailure] Error starting audit task.");

            lock (_runningAudits)
            {
                if (_runningAudits.TryGetValue(websiteAuditCrawl.Id, out _))
                {
                    _runningAudits.Remove(websiteAuditCrawl.Id);
                }
            }
        }
        finally
        {
            _isStarting = false;
        }
    }
    /// <summary>
    /// Like the other per-crawl control methods below, this does nothing when the id is not in the
    /// running map or maps to null. Exceptions from the processor are logged, not thrown to the
    /// caller.
    /// </summary>
    public void CancelAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor) && websiteAuditProcessor != null)
            {
                websiteAuditProcessor.Cancel();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.CancelAudit] Error cancelling audit {websiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }


    /// <summary>
    /// Cancels first so the processor can begin winding down, then disposes and removes it at once
    /// without waiting for its Cancelled event. Its handlers are detached during removal, so a
    /// later Cancelled event no longer reaches this class.
    /// </summary>
    public void TerminateIfRunning(long websiteAuditCrawlId)
    {
        CancelAudit(websiteAuditCrawlId);
        DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
    }

    /// <summary>
    /// Iterates a locked snapshot of ids, so entries removed by events during the loop do not break
    /// the loop. A failure on one crawl is logged and the loop moves on to the next.
    /// </summary>
    public void PauseAll()
    {
        Logger.Warning("[AuditSchedulerHostedService.PauseAll] Pausing All Audits");
        var auditIds = GetRunningAuditIdsSnapshot().AsReadOnly();
        foreach (var websiteAuditCrawlId in auditIds)
        {
            try
            {
                if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor) && websiteAuditProcessor != null)
                {
                    websiteAuditProcessor.Pause();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "[AuditSchedulerHostedService.PauseAll] Error pausing all audits");
            }
        }

        Logger.Information("[AuditSchedulerHostedService.PauseAll] PauseAll complete");
    }
    
    /// <summary>
    /// Unlike PauseAll, each crawl is also written back as Queued, with the given reason and a
    /// fresh status time, after its processor is paused. Its row therefore reads Queued rather than
    /// Paused. An empty reason is stored as given.
    /// </summary>
    public void PauseAllAndQueue(string reasonForPause = "")
    {
        Logger.Warning("[AuditSchedulerHostedService.PauseAllAndQueue] Pausing and Queuing All Audits");
        
        var auditIds = GetRunningAuditIdsSnapshot().AsReadOnly();
        Logger.Information("[AuditSchedulerHostedService.PauseAllAndQueue] Found {AuditCount} audits to pause and queue", auditIds.Count);
        
        foreach (var websiteAuditCrawlId in auditIds)
        {
            try
            {
                Logger.Information("[AuditSchedulerHostedService.PauseAllAndQueue] Trying to pause and queue audit {Key}", websiteAuditCrawlId);
                if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor))
                {
                    // A null entry is logged and skipped, and the remaining crawls are still
                    // processed.
                    if (websiteAuditProcessor == null)
                    {
                        Logger.Warning("[AuditSchedulerHostedService.PauseAllAndQueue] Running website auditor was null");
                        continue;
                    }

                    Logger.Information("[AuditSchedulerHostedService.PauseAllAndQueue] Pause and queueing audit crawl id {WebsiteAuditCrawlId}", websiteAuditProcessor.WebsiteAuditCrawl.Id);
                    websiteAuditProcessor.Pause();
                    websiteAuditProcessor.WebsiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
                    websiteAuditProcessor.WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    websiteAuditProcessor.WebsiteAuditCrawl.ReasonForQueued = reasonForPause;
                    
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditProcessor.WebsiteAuditCrawl));
                    Logger.Information("[AuditSchedulerHostedService.PauseAllAndQueue] Website audit crawl paused and queued {WebsiteAuditCrawlId}", websiteAuditProcessor.WebsiteAuditCrawl.Id);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "[AuditSchedulerHostedService.PauseAllAndQueue] Error pausing all and queued audits");
            }            
        }

        Logger.Information("[AuditSchedulerHostedService.PauseAllAndQueue] PauseAllAndQueue complete");
    }

    /// <summary>
    /// Pauses one crawl by id, using the same lookup, null check and logging as CancelAudit.
    /// </summary>
    public void PauseAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor) && websiteAuditProcessor != null)
            {
                websiteAuditProcessor.Pause();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.PauseAudit] Error pausing audit {websiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// Uses each processor's connection-interrupt path rather than Pause. Its only caller here is
    /// PauseForConnectDropped, which disposes everything straight afterwards.
    /// </summary>
    public void InterruptAll()
    {
        var auditIds = GetRunningAuditIdsSnapshot().AsReadOnly();
        foreach (var websiteAuditCrawlId in auditIds)
        {
            try
            {
                if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor) && websiteAuditProcessor != null)
                {
                    websiteAuditProcessor.ConnectionInterrupt();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "[AuditSchedulerHostedService.InterruptAll] Error pausing all audits");
            }
        }
    }

    /// <summary>
    /// Forwards to the processor's Stop. StopCurrentAuditProcess and FinishAudit below follow the
    /// same lookup-and-forward pattern, calling StopProcess and Finish instead.
    /// </summary>
    public void StopAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor) && websiteAuditProcessor != null)
            {
                websiteAuditProcessor.Stop();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.StopAudit] Error stopping audit {websiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    public void StopCurrentAuditProcess(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor) && websiteAuditProcessor != null)
            {
                websiteAuditProcessor.StopProcess();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.StopCurrentAuditProcess] Error stopping audit process {websiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    public void FinishAudit(long websiteAuditCrawlId)
    {
        try
        {
            if (_runningAudits.TryGetValue(websiteAuditCrawlId, out var websiteAuditProcessor) && websiteAuditProcessor != null)
            {
                websiteAuditProcessor.Finish();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.FinishAudit] Error finishing audit process {websiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// Initializing and Started take no action, so the processor stays in the running map after
    /// these events.
    /// </summary>
    private void Initializing(WebsiteAuditCrawl websiteAuditCrawl)
    {
    }

    /// <summary>
    /// Paused, Error, Cancelled and ConnectionInterrupted all free the processor through the same
    /// path.
    /// </summary>
    private void Paused(WebsiteAuditCrawl websiteAuditCrawl)
    {
        FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);
    }

    private void Error(WebsiteAuditCrawl websiteAuditCrawl, Exception exception)
    {
        FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);
    }

    /// <summary>
    /// Finished, Complete and Stopped also remove and dispose the processor through
    /// FinaliseWebsiteAuditProcessor, passing true as the second argument.
    /// </summary>
    private void Finished(WebsiteAuditCrawl websiteAuditCrawl)
    {
        FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id, true);
    }

    private void Complete(WebsiteAuditCrawl websiteAuditCrawl)
    {
        FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id, true);
    }

    private void Stopped(WebsiteAuditCrawl websiteAuditCrawl)
    {
        FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id, true);
    }

    private void Started(WebsiteAuditCrawl websiteAuditCrawl)
    {
    }

    private void Cancelled(WebsiteAuditCrawl websiteAuditCrawl)
    {
        FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);
    }

    private void ConnectionInterrupted(WebsiteAuditCrawl websiteAuditCrawl)
    {
        FinaliseWebsiteAuditProcessor(websiteAuditCrawl.Id);
    }

    /// <summary>
    /// Removal runs on a thread-pool task, so the event handler returns to the processor at once
    /// instead of disposing it from inside its own event call. A failed disposal is logged with the
    /// crawl id.
    /// </summary>
    private void FinaliseWebsiteAuditProcessor(long websiteAuditCrawlId, bool notifyReportReady = false)
    {
        _ = Task.Run(() =>
            {
                try
                {
                    DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "[AuditSchedulerHostedService.FinaliseWebsiteAuditProcessor] Error disposing audit {websiteAuditCrawlId}", websiteAuditCrawlId);
                }
            }
        );
    }

    /// <summary>
    /// Each pass runs its gates in a fixed order, and the first one that blocks usually saves a
    /// reason into settings and returns. The gates are: closing down, the semaphore, the license,
    /// connectivity, a browser launch failure, user suspension, zombie cleanup, a busy desktop,
    /// capacity, and the concurrent limit. Only after all of them is one crawl fetched, clamped,
    /// rechecked and handed to StartAudit, so at most one crawl starts per pass.
    /// </summary>
    internal async Task CheckForNewAuditsAsync(CancellationToken cancellationToken)
    {
        if (_applicationClosingDown || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Waits at most 100 ms. A pass that would overlap a running one is logged and dropped,
            // and the next tick tries again.
            if (!await _newAuditSemaphore.WaitAsync(100, cancellationToken))
            {
                Logger.Warning(
                    "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Could not acquire audit semaphore within timeout, skipping this iteration");
                return;
            }
        }
        catch (ObjectDisposedException)
        {
            // Semaphore was disposed during shutdown - this is expected
            return;
        }
        catch (OperationCanceledException)
        {
            // Operation was cancelled - this is expected during shutdown
            return;
        }

        try
        {
            SetLastAuditCheckDate();
            var settings = SettingsHelper.Settings;
            // On an invalid license the reason is saved on every pass. The warning is logged only
            // once, until a later pass gets past the connectivity check with a valid license and
            // clears the flag.
            if (!IsLicenseValid(settings))
            {
                settings.ReasonForQueuedAudits = "Your license is invalid or has expired. Please ensure you have activated the correct license. If this does not resolve the problem, please email support@auditor.example.";
                SaveSettings(settings, cancellationToken);

                if (!_invalidLicenseWarningLogged)
                {
                    Logger.Warning("[AuditSchedulerHostedService.CheckForNewAuditsAsync] Failed Checking New Audits: License is is not valid");
                    _invalidLicenseWarningLogged = true;
                }
                return;
            }

            // While the stored flag says offline, connectivity is probed again on each tick. On
            // success the flag flips and every ConnectionInterrupted crawl goes back to Queued
            // before this pass continues.
            if (!_previouslyConnectedToInternet &&
                InternetConnectivityVerifier.TryToDetectInternetConnectionStatus(Logger))
            {
                Logger.Information("[AuditSchedulerHostedService.CheckForNewAuditsAsync] Internet connection detected.");
                _previouslyConnectedToInternet = true;
                RestartConnectionInterruptedAudits();
            }

            // Still offline, the pass stops before any database counting. Zombie counters
            // therefore do not advance while the connection is down.
            if (!_previouslyConnectedToInternet)
            {
                settings.ReasonForQueuedAudits = "No Internet Connection...please check your internet connection";
                SaveSettings(settings, cancellationToken);
                return;
            }

            _invalidLicenseWarningLogged = false;

            /*
             * Potentially an audit is set to new, waiting to start
             * Only attempt to start audits, if maximum threads have not been exceeded.
             */

            WebsiteAuditCrawl? nextWebsiteAuditCrawl = null;

            SetLastAuditCheckDate();

            // A browser launch failure blocks every crawl, not only browser ones. On cloud the
            // stored reason is left unchanged, but settings are still saved.
            if (ChromeProcess.FatalChromeLaunchError)
            {
                Logger.Error(
                    "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Audits queued as Chrome Crawler failed to launch.");
                if (!DalrotixConfig.IsCloud)
                {
                    settings.ReasonForQueuedAudits = BuildChromeFailureMessage(ChromeProcess.LastLaunchFailureReason);
                }
                SaveSettings(settings, cancellationToken);
                Logger.Error(
                    "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Chrome Crawler failed to launch. Reason: {Reason}",
                    ChromeProcess.LastLaunchFailureReason);
                return;
            }

            // While auditing is suspended, the suspension message is only written when no other
            // reason is stored, so an earlier reason stays visible.
            if (settings.PauseAllAudits)
            {
                if (settings.ReasonForQueuedAudits.IsNullOrEmpty())
                {
                    settings.ReasonForQueuedAudits =
                        "You have selected to suspend Dalrotix from running audits. Audits will start when you resume.";
                    SaveSettings(settings, cancellationToken);
                    Logger.Warning(
                        "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Audits are currently set to suspended.");
                }

                return;
            }

            /*
               * We need to essentially throttle audits, in case settings/licenses have changed.
               * First work out if any running audits actually are running
               */
            var runningDatabaseAuditCount = GetCountOfRunningAuditsFromDatabase();

            // The running count comes from database statuses, and zombie cleanup compares it with
            // the in-memory map. If anything was disposed, the pass ends, and the next tick starts
            // from fresh counts five seconds later.
            var zombieAuditsAreTerminated = TerminateZombieAudits(runningDatabaseAuditCount);
            if (zombieAuditsAreTerminated)
            {
                //Let's return as we've just disposed the audits, let's wait for the next pass
                return;
            }

            // For example, on desktop with one crawl still Running in the database, every pass
            // returns here whatever CanStartAudit would say.
            if (runningDatabaseAuditCount > 0 && !DalrotixConfig.IsCloud)
            {
                // On Desktop/EC2, don't start new audits while others are running
                // On Cloud, we handle thread capacity in FetchNextAudit query
                return;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Refreshed on every pass that gets this far. Both CanStartAudit and FetchNextNewAudit
            // below read this value.
            _maximumAvailableThreads = CrawlerHelper.MaximumThreadsAvailable(_mainDatabaseSession);

            // The first CanStartAudit call passes no thread requirement. It can only block on a
            // start in progress, a busy non-cloud install, or concurrency switched off. Thread
            // capacity is checked again once a crawl has been fetched.
            try
            {
                //First make sure we can start this audit, based on threads/maximum etc.

                if (!CanStartAudit(out var reasonForNotStarting))
                {
                    if (settings.ReasonForQueuedAudits.IsNullOrEmpty())
                    {
                        settings.ReasonForQueuedAudits = reasonForNotStarting;
                        SaveSettings(settings, cancellationToken);
                    }

                    //We can't start any audits.
                    if (runningDatabaseAuditCount > 0)
                    {
                        return;
                    }

                    // Reached when this process refuses to start but the database shows nothing
                    // running. The in-memory processors are then treated as leftovers and
                    // disposed, and the pass goes on to fetch work.
                    Logger.Warning(
                        "[AuditSchedulerHostedService.CheckForNewAuditsAsync] !CanStartAudit AND runningAudits == 0");
                    _isStarting = false;
                    DisposeAndRemoveRunningAudits();
                }

                // Clear any previously-set queue reason — the queue is draining now.
                if (settings.ReasonForQueuedAudits.IsNotNullOrEmpty())
                {
                    settings.ReasonForQueuedAudits = string.Empty;
                    SaveSettings(settings, cancellationToken);
                }

                //Crawl Limit checks - check if we've reached concurrent crawl limit
                if (DalrotixConfig.ConcurrentCrawling &&
                    DalrotixConfig.ConcurrentCrawlLimit > 0 &&
                    runningDatabaseAuditCount >= DalrotixConfig.ConcurrentCrawlLimit)
                {
                    // Reached with concurrency on, a positive limit, and as many Running rows as
                    // the limit. For example, a limit of 3 with 3 running stops the pass here,
                    // while a limit of 0 skips this check entirely.
                    if (settings.ReasonForQueuedAudits.IsNullOrEmpty())
                    {
                        settings.ReasonForQueuedAudits = $"Maximum number of concurrent audits reached ({DalrotixConfig.ConcurrentCrawlLimit}). New audits will start, once the currently running ones finish.";
                        SaveSettings(settings, cancellationToken);
                    }
                    
                    return;
                }
                
                /*
                 * On cloud, pass current running thread count so FetchNextAudit can skip
                 * audits that won't fit without clamping.
                 */
                var cloudRunningThreadCount = -1; // Sentinel: non-cloud, skip filter
                // On cloud the thread total comes from a database query of running crawls, not
                // from the in-memory map.
                if (DalrotixConfig.IsCloud)
                {
                    cloudRunningThreadCount = GetRunningWebsiteAuditCrawlThreadCount.GetThreadCount(_mainDatabaseSession);
                }

                nextWebsiteAuditCrawl = FetchNextNewAudit(cloudRunningThreadCount);

                // When no crawl is waiting on cloud and nothing is running in the database, the
                // restart service gets a chance to act. Otherwise the pass just ends.
                if (nextWebsiteAuditCrawl == null)
                {
                    if (DalrotixConfig.IsCloud && runningDatabaseAuditCount == 0)
                    {
                        await RestartApplicationIfRequiredAsync();
                    }
                    
                    return;
                }

                if (DalrotixConfig.IsCloud)
                {
                    // For example, on cloud a crawl asking for 16 threads, where this crawler type
                    // allows at most 10, is saved at 10 in both the crawl and its parent audit
                    // before the capacity recheck below.
                    var instanceMaxThreads = CrawlerHelper.MaximumThreads(nextWebsiteAuditCrawl.Settings.CrawlerType);
                    if (nextWebsiteAuditCrawl.Settings.MaximumNumberThreads > instanceMaxThreads)
                    {
                        Logger.Warning(
                            "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Crawl {CrawlId} has {ConfiguredThreads} threads but instance max is {InstanceMax}. Clamping.",
                            nextWebsiteAuditCrawl.Id,
                            nextWebsiteAuditCrawl.Settings.MaximumNumberThreads,
                            instanceMaxThreads);
                        
                        nextWebsiteAuditCrawl.Settings.MaximumNumberThreads = instanceMaxThreads;
                        nextWebsiteAuditCrawl.Serialize();
                        _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(nextWebsiteAuditCrawl, false, false));
                        
                        // Also update top-level audit settings so retries don't re-trigger this
                        var parentAudit = _mainDatabaseSession.Query(new GetWebsiteAuditQuery(nextWebsiteAuditCrawl.WebsiteAuditId));
                        // The parent's settings are deserialized, edited and serialized again
                        // before the update, so the new thread count is carried in the stored
                        // form.
                        parentAudit.DeserializeAll();
                        parentAudit.Settings.MaximumNumberThreads = instanceMaxThreads;
                        parentAudit.Serialize();
                        _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(parentAudit));
                    }
                }

                //We aren't going to start this audit, still leave it queued.
                if (!CanStartAudit(out var reason, nextWebsiteAuditCrawl.Settings.MaximumNumberThreads))
                {
                    // Reached when the fetched crawl needs more threads than are available while
                    // others run. The crawl is written back as Queued with the reason, and the
                    // same reason overwrites whatever the settings held.
                    nextWebsiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
                    nextWebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    nextWebsiteAuditCrawl.ReasonForQueued = reason;
                    
                    settings.ReasonForQueuedAudits = reason;
                    SaveSettings(settings, cancellationToken);

                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(nextWebsiteAuditCrawl));

                    return;
                }

                // On non-cloud installs the connection is checked once more just before starting.
                // The crawl is left Queued with the reason, so a later pass retries it.
                if (!IsServer() && !NetworkUtilities.HasInternetConnection())
                {
                    Logger.Error(
                        "[AuditSchedulerHostedService.CheckForNewAuditsAsync] No Internet Connection");
                    
                    settings.ReasonForQueuedAudits = "No Internet Connection";
                    SaveSettings(settings, cancellationToken);

                    nextWebsiteAuditCrawl.ReasonForQueued = "No Internet Connection";
                    nextWebsiteAuditCrawl.Status = WebsiteAuditorStatus.Queued;
                    nextWebsiteAuditCrawl.SavedStatusAt = DateTime.Now;

                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(nextWebsiteAuditCrawl));

                    return;
                }

                // A crawl with no stored queue reason clears the global reason and has its row
                // rewritten. A crawl that still carries a reason starts with that reason
                // unchanged.
                if (nextWebsiteAuditCrawl.ReasonForQueued.IsNullOrEmpty())
                {
                    settings.ReasonForQueuedAudits = null;
                    SaveSettings(settings, cancellationToken);

                    nextWebsiteAuditCrawl.ReasonForQueued = null;
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(nextWebsiteAuditCrawl));
                }

                // Just before starting, the statistics cache is cleared when empty, and any stuck
                // counter left for this id is reset. A restarted crawl therefore begins with a
                // fresh stuck window.
                WebsiteAuditorProcessStatisticsCache.ClearIfEmpty();
                RemoveZombieAudit(nextWebsiteAuditCrawl.Id);
                StartAudit(nextWebsiteAuditCrawl);
            }
            catch (AggregateException ae)
            {
                // Each inner exception is logged separately. If a crawl had already been fetched,
                // it is then marked Error and saved, along with its serialized settings.
                foreach (var exception in ae.AggregateExceptions())
                {
                    Logger.Error(exception, "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Checking for new audits Aggregate Exception");
                }

                //Make sure we always turn off the audit
                if (nextWebsiteAuditCrawl != null)
                {
                    Logger.Warning(ae, "[AuditFailure] AggregateException starting audit in AuditSchedulerHostedService.");
                    nextWebsiteAuditCrawl.Status = WebsiteAuditorStatus.Error;
                    nextWebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    nextWebsiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
                    nextWebsiteAuditCrawl.Serialize();
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(nextWebsiteAuditCrawl, false, false));
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Checking for new audits Exception");
                //Make sure we always turn off the audit
                if (nextWebsiteAuditCrawl != null)
                {
                    Logger.Warning(e, "[AuditFailure] Exception starting audit in AuditSchedulerHostedService.");
                    nextWebsiteAuditCrawl.Status = WebsiteAuditorStatus.Error;
                    nextWebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                    nextWebsiteAuditCrawl.Error = "Error stating audit. Please see log files in settings.";
                    nextWebsiteAuditCrawl.Serialize();
                    _mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(nextWebsiteAuditCrawl, false, false));
                }
            }
        }
        catch (TaskCanceledException)
        {
            //Cancelled task is fine
            return;
        }
        catch (InvalidOperationException)
        {
            //Sometimes these happen at shutting down
            return;
        }
        catch (Exception e)
        {
            // Any other failure outside the inner try is logged, and the pass ends without
            // rethrowing to the tick loop.
            Logger.Error(e, "[AuditSchedulerHostedService.CheckForNewAuditsAsync] Checking for new audits outer exception");
            return;
        }
        finally
        {
            // Release is only reached after WaitAsync succeeded, because every skipped or failed
            // wait returns before this try block.
            _newAuditSemaphore.Release();
        }
    }

    /// <summary>
    /// Skips saving once the pass's token is cancelled, so shutdown does not write settings midway.
    /// The in-memory Settings object still holds the change.
    /// </summary>
    private static void SaveSettings(Settings settings, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            settings.Save();
        }
    }

    /// <summary>
    /// Passes the running thread total (-1 off cloud) and the refreshed maximum to the query. The
    /// caller treats a null result as nothing to start.
    /// </summary>
    private WebsiteAuditCrawl FetchNextNewAudit(int threadsCurrentlyRunning = 0)
    {
        var settings = SettingsHelper.Settings;
        return _mainDatabaseSession.Query(new FetchNextAuditToCrawlQuery(DalrotixConfig, settings, threadsCurrentlyRunning, _maximumAvailableThreads));
    }

    private int GetCountOfRunningAuditsFromDatabase()
    {
        return _mainDatabaseSession.Query(new RunningAuditCountQuery());
    }

    /// <summary>
    /// Used only by GetRunningProcessorAuditingStatus to fill the queued count.
    /// </summary>
    private int GetCountOfQueuedAuditsFromDatabase()
    {
        return _mainDatabaseSession.Query(new QueuedAuditCountQuery());
    }

    private void UpdateAuditStatuses()
    {
        /*
         * These actions are designed to make sure the database is up to date with state, in the event of a server crash/timeout etc.
         * It has to be synchronous.
         */
        UpdateAuditsWithRunningStateToResume();
        UpdateAuditsWithInterruptedStateToResume();
        UpdateAuditsStatusesInTransitioningState();
    }

    /// <summary>
    /// Sets every ConnectionInterrupted crawl back to Queued, with its reason cleared, in one
    /// statement. It is called when connectivity returns, from either the tick loop or the
    /// network-change handler. Failures are only logged.
    /// </summary>
    private void RestartConnectionInterruptedAudits()
    {
        try
        {
            const string sql = @"UPDATE WebsiteAuditCrawl
SET ReasonForQueued = NULL, Status = @Queued
WHERE Status = @ConnectionInterrupted";

            _mainDatabaseSession.Execute(sql,
                new
                {
                    Queued = WebsiteAuditorStatus.Queued,
                    ConnectionInterrupted = WebsiteAuditorStatus.ConnectionInterrupted
                });
        }
        catch (Exception e)
        {
            Logger.Error(e,
                "[AuditSchedulerHostedService.RestartConnectionInterruptedAudits] Error restarting audits with a status of ConnectionInterrupted");
        }
    }

    /// <summary>
    /// The query yields one crawl or null, so each startup moves at most one crawl to Resuming. Its
    /// serialized statistics get the same JobStatus so both stored views agree. A crawl without
    /// statistics has an empty string written.
    /// </summary>
    private void UpdateAuditsWithInterruptedStateToResume()
    {
        try
        {
            var query = new ResyncInterruptedAuditStatusesQuery();
            var websiteAuditCrawl = _mainDatabaseSession.Query(query);

            if (websiteAuditCrawl != null)
            {
                var serializedJobProcessStatistics = string.Empty;
                if (websiteAuditCrawl.SerializedJobProcessStatistics.IsNotNullOrEmpty())
                {
                    var jobProcessStatistics =
                        websiteAuditCrawl.SerializedJobProcessStatistics.AsMemory().Deserialize<WebsiteAuditorProcessStatistics>();

                    jobProcessStatistics.JobStatus = WebsiteAuditorStatus.Resuming.ToString();
                    serializedJobProcessStatistics = jobProcessStatistics.Serialize()!;
                }

                const string sql = @"UPDATE WebsiteAuditCrawl
SET ReasonForQueued = NULL, Status = @Status, SerializedJobProcessStatistics = @SerializedJobProcessStatistics
WHERE Id = @Id";

                _mainDatabaseSession.Execute(sql,
                    new
                    {
                        Status = WebsiteAuditorStatus.Resuming,
                        websiteAuditCrawl.Id,
                        SerializedJobProcessStatistics = serializedJobProcessStatistics
                    });
            }
        }
        catch (Exception e)
        {
            Logger.Error(e,
                "[AuditSchedulerHostedService.UpdateAuditsWithInterruptedStateToResume] Error resyncing recent audit status");
        }
    }

    private void UpdateAuditsStatusesInTransitioningState()
    {
        try
        {
            /*
             * Audits could be in a process of getting an updated status - i.e. they may be in a transition state of
             * paused, stopping or resuming, but actually they could have recently stopped/paused
             * Here we are going to fetch audits in a pending state and see what their actual status is.
             */

            var auditsToUpdate = _mainDatabaseSession.Query(new ResyncAuditStatusesFetchAuditsToUpdateStatusQuery());

            foreach (var websiteAuditCrawl in auditsToUpdate)
            {
                // A crawl found Running becomes Error, and Pausing, Stopping and Cancelling
                // resolve to Paused, Stopped and Cancelled. Any other status is kept, but the row
                // is still written back with refreshed statistics.
                switch (websiteAuditCrawl.Status)
                {
                    case WebsiteAuditorStatus.Running:
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Error;
                        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                        LogResyncTransition(Logger, WebsiteAuditorStatus.Running, websiteAuditCrawl.Id);
                        break;
                    case WebsiteAuditorStatus.Pausing:
                        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Paused;
                        break;
                    case WebsiteAuditorStatus.Stopping:
                        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Stopped;
                        break;
                    case WebsiteAuditorStatus.Cancelling:
                        websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                        websiteAuditCrawl.Status = WebsiteAuditorStatus.Cancelled;
                        break;
                }

                // The JobStatus inside the serialized statistics is overwritten with the resolved
                // status. For example, a crawl that was Stopping ends with JobStatus Stopped.
                // Crawls without statistics get an empty string.
                var serializedJobProcessStatistics = string.Empty;
                if (websiteAuditCrawl.SerializedJobProcessStatistics.IsNotNullOrEmpty())
                {
                    var jobProcessStatistics =
                        websiteAuditCrawl.SerializedJobProcessStatistics.AsMemory().Deserialize<WebsiteAuditorProcessStatistics>();

                    jobProcessStatistics.JobStatus = websiteAuditCrawl.Status.ToString();
                    serializedJobProcessStatistics = jobProcessStatistics.Serialize()!;
                }

                const string sql = @"UPDATE WebsiteAuditCrawl
SET Status = @Status, SerializedJobProcessStatistics = @SerializedJobProcessStatistics
WHERE Id = @Id";

                _mainDatabaseSession.Execute(sql,
                    new
                    {
                        Status = websiteAuditCrawl.Status,
                        websiteAuditCrawl.Id,
                        SerializedJobProcessStatistics = serializedJobProcessStatistics
                    });
            }
        }
        catch (Exception e)
        {
            Logger.Error(e,
                "[AuditSchedulerHostedService.UpdateAuditsStatusesInTransitioningState] Error resetting stuck audit statuses");
        }
    }

    // A crawl found in the Running state at scheduler startup crashed mid-flight, so it's an Error;
    // Pausing/Stopping/Cancelling are half-applied user actions, not lost work, so those resolve
    // to their terminal states instead.
    internal static void LogResyncTransition(Serilog.ILogger logger, WebsiteAuditorStatus previousStatus, long auditId)
    {
        if (previousStatus == WebsiteAuditorStatus.Running)
        {
            logger
                .ForContext("WebsiteAuditCrawlId", auditId)
                .Warning("[AuditFailure] Setting audit status to Error when resyncing statuses");
        }
    }

    /// <summary>
    /// Each network availability event probes real connectivity with a 35-second cancellation
    /// window and compares the result with the stored flag. Down and still down only logs. Up to
    /// down pauses everything through PauseForConnectDropped. Down to up requeues interrupted
    /// crawls. Up and still up does nothing.
    /// </summary>
    private void DetectInternetDisconnect()
    {
        NetworkChange.NetworkAvailabilityChanged += async (_, args) =>
        {
            using var cancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(35000));
            using var semaphore = new SemaphoreSlim(1);

            try
            {
                await semaphore.WaitAsync(cancellationTokenSource.Token);
                var isCurrentlyConnectedToInternet = InternetConnectivityVerifier.TryToDetectInternetConnectionStatus(Logger);

                if (!_previouslyConnectedToInternet && !isCurrentlyConnectedToInternet)
                {
                    Logger.Warning("[AuditSchedulerHostedService.DetectInternetDisconnect] Internet still disconnected.");
                    return;
                }

                if (_previouslyConnectedToInternet && !isCurrentlyConnectedToInternet)
                {
                    Logger.Warning("[AuditSchedulerHostedService.DetectInternetDisconnect] Pausing audits. Internet connection dropped.");
                    _previouslyConnectedToInternet = false;
                    PauseForConnectDropped();
                    return;
                }

                if (!_previouslyConnectedToInternet && isCurrentlyConnectedToInternet)
                {
                    Logger.Information("[AuditSchedulerHostedService.DetectInternetDisconnect] Resuming audits. Internet connection restored.");
                    _previouslyConnectedToInternet = true;
                    RestartConnectionInterruptedAudits();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here because the handler is an async lambda attached to an
                // event; nothing awaits it, so errors could not reach any caller.
                Logger.Error(ex, "[AuditSchedulerHostedService.DetectInternetDisconnect] Error checking Internet availability");
            }
            finally
            {
                semaphore.Release();
            }
        };
    }

    public int CountOfAuditsRunningInProcessor()
    {
        //Note - do not set a field here - this has to be checked atomically, as hosted service runs in background thread
        return _runningAudits.Count != 0 ? _runningAudits.Count : 0;
    }

    /// <summary>
    /// Returns true while a start is in progress and false for an empty map. Otherwise it returns
    /// true as soon as one tracked processor has a status outside the listed finished set. A null
    /// processor has a null status, which falls to the default branch and counts as running.
    /// </summary>
    public bool IsRunning()
    {
        if (_isStarting)
        {
            return true;
        }

        if (_runningAudits.Count == 0)
        {
            return false;
        }

        // Check actual running status, not dictionary count
        // Audits that have stopped, finished or errored should be treated as not running
        foreach (var auditProcessor in GetRunningAuditProcessorsSnapshot())
        {
            var status = auditProcessor?.Status;
            switch (status)
            {
                case WebsiteAuditorStatus.Finished:
                case WebsiteAuditorStatus.Stopped:
                case WebsiteAuditorStatus.Complete:
                case WebsiteAuditorStatus.Interrupted:
                case WebsiteAuditorStatus.Error:
                case WebsiteAuditorStatus.CancelledAiComplete:
                    // Skip stopped, finished and errored statuses
                    continue;
                default:
                    // Found an actively running audit
                    return true;
            }
        }

        // All tracked audits have stopped, finished or errored
        return false;
    }

    /// <summary>
    /// Returns a new list built from the locked snapshot, so callers may keep or change it without
    /// touching the map.
    /// </summary>
    public IList<long> GetRunningWebsiteAuditCrawlIds()
    {
        return GetRunningAuditIdsSnapshot().ToList();
    }

    /// <summary>
    /// RunningAudits is read from the map before the snapshot is taken, so it can differ from the
    /// number of entries if processors come or go in between. For example, 120 crawled and 30
    /// scheduled give a TotalCount of 150. Any failure, including the queued-count query, returns
    /// Success false with the exception message.
    /// </summary>
    public AuditingStatus GetRunningProcessorAuditingStatus()
    {
        try
        {
            var statuses = new AuditingStatus
            {
                Success = true,
                RunningAudits = _runningAudits.Count,
                RunningAuditStatuses = new List<RunningAuditStatus>(_runningAudits.Count)
            };

            // Get queued audits count from database
            var queuedCount = GetCountOfQueuedAuditsFromDatabase();
            statuses.QueuedAudits = queuedCount;

            foreach (var auditProcessor in GetRunningAuditProcessorsSnapshot())
            {
                // A null processor still adds an empty status entry, so the list length follows
                // the snapshot.
                if (auditProcessor == null)
                {
                    statuses.RunningAuditStatuses.Add(new RunningAuditStatus());
                    continue;
                }

                var stage = GetCurrentProcessDescription(auditProcessor.WebsiteAuditCrawl.Id);
                var auditStatus = new RunningAuditStatus
                {
                    WebsiteAuditCrawlId = auditProcessor.WebsiteAuditCrawl.Id,
                    Url = auditProcessor.WebsiteAuditCrawl.Url,
                    ProjectName = auditProcessor.WebsiteAudit.Name,
                    Stage = stage,
                    CrawledCount = auditProcessor.WebsiteAuditCrawl.CrawledLog.CrawlCount,
                    QueuedCount = auditProcessor.WebsiteAuditCrawl.CrawledLog.Scheduled,
                    TotalCount = auditProcessor.WebsiteAuditCrawl.CrawledLog.CrawlCount + auditProcessor.WebsiteAuditCrawl.CrawledLog.Scheduled
                };

                statuses.RunningAuditStatuses.Add(auditStatus);
            }

            Logger.Information(
                "[AuditSchedulerHostedService.GetRunningProcessorAuditingStatus] Successfully retrieved auditing status with {RunningAudits} running audits and {QueuedAudits} queued audits",
                statuses.RunningAudits,
                statuses.QueuedAudits);

            return statuses;
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.GetRunningProcessorAuditingStatus] Error occurred while getting running processor auditing status");
            return new AuditingStatus
            {
                Success = false,
                Message = $"Error Getting Running Processor Auditing Status: {e.Message}"
            };
        }
    }

    /// <summary>
    /// The four deletion-related reasons share one message that names the application data
    /// directory. Any other reason gets a Linux-specific message on Linux and a generic restart
    /// message elsewhere.
    /// </summary>
    private string BuildChromeFailureMessage(LaunchFailureReason reason)
    {
        switch (reason)
        {
            case LaunchFailureReason.DeletedBeforeLaunch:
            case LaunchFailureReason.DeletedDuringLaunch:
            case LaunchFailureReason.DeletedMidCrawl:
            case LaunchFailureReason.RecoveryFailed:
                return "Dalrotix's browser files keep being removed - likely your " +
                       "antivirus or endpoint protection. Add the Dalrotix data folder " +
                       $"({DalrotixConfig.ApplicationDataDirectory}) to its exclusion list, " +
                       "then restart Dalrotix.";
            default:
                if (OperatingSystem.IsLinux())
                {
                    return "Chrome Crawler failed to launch. On Linux this usually means " +
                           "required system libraries are missing - see the Linux system " +
                           "requirements in the Dalrotix documentation " +
                           "(https://auditor.example/documentation/) or contact support@auditor.example.";
                }

                return "Chrome Crawler failed to launch, please restart your computer.";
        }
    }

    /// <summary>
    /// Walks the stages in order, stops at the first one not yet started, and reports the stage
    /// before it. For example, started, started, not started, started reports the second stage.
    /// With no started stage the first is reported. An empty list or missing cache entry throws, is
    /// logged, and gives null.
    /// </summary>
    private string? GetCurrentProcessDescription(long websiteAuditCrawlId)
    {
        string? description = null;
        try
        {
            var stats = WebsiteAuditorProcessStatisticsCache.Get(websiteAuditCrawlId);
            var currentIndex = 0;
            for (var i = 0; i < stats.ProcessStatistics.Count; i++)
            {
                if (!stats.ProcessStatistics[i].IsStarted)
                {
                    break;
                }

                currentIndex = i;
            }

            description = stats.ProcessStatistics[currentIndex].Description;
            if (description == "Crawl Progress")
            {
                description = "Crawling Website";
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.GetRunningProcessorAuditingStatus] Error getting current process description");
        }

        return description;
    }

    /// <summary>
    /// Checks run in this order: a start in progress refuses, an empty map allows, non-cloud with
    /// anything running refuses, and cloud without concurrency refuses. Then the required threads
    /// are compared with the maximum. For example, on cloud with concurrency on, a maximum of 8 and
    /// two running, a crawl needing 10 gets false with the plural message, while one needing 8 gets
    /// true.
    /// </summary>
    public bool CanStartAudit(out string? reason, int websiteAuditCrawlRequiredMaxThreads = 0, int threadsCurrentlyRunning = 0)
    {
        reason = null;

        if (_isStarting)
        {
            reason = "An audit is in the process of starting.";
            Logger.Information("[AuditSchedulerHostedService.CanStartAudit] CanStartAudit: {CanStartAudit} - {Reason}", false, reason);
            return false;
        }

        if (_runningAudits.Count == 0)
        {
            return true;
        }

        if (!IsServer())
        {
            reason = "An audit is currently running, new audits will run once it is completed.";
            Logger.Information("[AuditSchedulerHostedService.CanStartAudit] CanStartAudit: {CanStartAudit} - Running audits and not Server/Cloud", false);
            return false;
        }

        if (!DalrotixConfig.ConcurrentCrawling)
        {
            reason = "An audit is currently running. Queued audits will start once this audit completes. To enable concurrent audits, update the server settings.";
            Logger.Information("[AuditSchedulerHostedService.CanStartAudit] CanStartAudit: {CanStartAudit} - Concurrent crawling not enabled", false);
            return false;
        }

        if (websiteAuditCrawlRequiredMaxThreads <= _maximumAvailableThreads)
        {
            return true;
        }

        if (_runningAudits.Count == 1)
        {
            reason = "The server does not have enough threads available to run another audit. Queued audits will start once the" +
                              " running audit completes.";
        }
        else
        {
            reason = "The server does not have enough threads available to run another audit. Queued audits will start once the" +
                              " running audits complete.";
        }

        // The threadsCurrentlyRunning argument only appears in this log line and does not affect
        // the result.
        Logger.Information("[AuditSchedulerHostedService.CanStartAudit] CanStartAudit: {CanStartAudit} - " +
                           "Threads required are above maximum available threads. " +
                           "Threads for crawl: {ThreadsForCrawl}. " +
                           "Threads Running: {ThreadsRunning}. " +
                           "Maximum available threads: {MaximumAvailableThreads}.",
                           false, websiteAuditCrawlRequiredMaxThreads, threadsCurrentlyRunning, _maximumAvailableThreads);

        return false;
    }

    /// <summary>
    /// Here a server means the cloud configuration. Desktop and every other install count as
    /// non-server.
    /// </summary>
    private bool IsServer()
    {
        return DalrotixConfig.IsCloud;
    }

    private bool TerminateZombieAudits(int numberOfRunningAuditsInDatabase)
    {
        /*
        We are going to terminate zombie audits if:
            - There are NO audits actually running from the database, but there is one in the processor - determined by the caller
            - The audit has been stuck for more than the maximum amount of time
        */
        try
        {
            // Nothing to check only when both counts are zero. A crawl counted in either the
            // database or the map sends the loop through every tracked processor.
            var numberOfRunningAuditsInProcessor = CountOfAuditsRunningInProcessor();
            if (numberOfRunningAuditsInDatabase == 0 && numberOfRunningAuditsInProcessor == 0)
            {
                return false;
            }
            var shouldQueueNextCrawl = false;

            ImmutableDictionary<long, WebsiteAuditProcessor> auditProcessorsToCheck;
            lock (_runningAudits)
            {
                // The map is copied under the lock into an immutable dictionary, so disposals
                // inside the loop can remove live entries without disturbing iteration.
                auditProcessorsToCheck = _runningAudits.ToImmutableDictionary();
            }

            foreach (var websiteAuditCrawlId in auditProcessorsToCheck.Keys)
            {
                var websiteAuditCrawl =
                    _mainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));
                
                // A processor whose row is missing or has id 0 is disposed at once, and the pass
                // will end without starting anything new.
                if (websiteAuditCrawl == null || websiteAuditCrawl.Id == 0)
                {
                    Logger.Error(
                        "[AuditSchedulerHostedService.TerminateZombieAudits] Terminate Zombie Audits: Database did not return a WebsiteAuditCrawl. WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
                        websiteAuditCrawlId);

                    shouldQueueNextCrawl = true;
                    DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                    continue;
                }
                
                websiteAuditCrawl.DeserializeAll();

                if (!auditProcessorsToCheck[websiteAuditCrawlId].IsStopped)
                {
                    //It's not stopped yet, see if it should be.
                    switch (websiteAuditCrawl.Status)
                    {
                        // A crawl seen Started has its counter reset. Stuck time is therefore only
                        // counted over consecutive passes that do not see it Started.
                        case WebsiteAuditorStatus.Started:
                            RemoveZombieAudit(websiteAuditCrawlId);
                            continue;
                        
                        case WebsiteAuditorStatus.Running:
                        case WebsiteAuditorStatus.New:
                        case WebsiteAuditorStatus.Queued:
                        case WebsiteAuditorStatus.Starting:
                        case WebsiteAuditorStatus.Initializing:
                        case WebsiteAuditorStatus.Resuming:
                        case WebsiteAuditorStatus.Restarting:
                            // Uses the longer limit. Only when the processor has actually been
                            // disposed is the row rewritten as Paused with a reason; otherwise the
                            // crawl just ages by one check.
                            shouldQueueNextCrawl = DisposeZombieAuditIfStuckForMoreThanAllowedTime(
                                websiteAuditCrawl, MaximumTimeAResumingAuditCanBeStuckForSeconds);

                            if (!shouldQueueNextCrawl)
                            {
                                continue;
                            }

                            Logger
                                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                                .ForContext("Url", websiteAuditCrawl.Url)
                                .ForContext("Status", websiteAuditCrawl.Status)
                                .Warning("Terminate Zombie Audits: Pausing Zombie Audit");

                            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                            websiteAuditCrawl.Status = WebsiteAuditorStatus.Paused;
                            websiteAuditCrawl.PausedReason = "Audit failed to start when requested.";

                            _mainDatabaseSession.ExecuteCommand(
                                new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));
                            continue;

                        case WebsiteAuditorStatus.Stopping:
                            // A crawl stuck in Stopping past the one-hour limit is disposed and
                            // recorded as Stopped with a reason.
                            shouldQueueNextCrawl = DisposeZombieAuditIfStuckForMoreThanAllowedTime(websiteAuditCrawl,
                                MaximumTimeAnAuditCanBeStuckForSeconds);

                            if (!shouldQueueNextCrawl)
                            {
                                continue;
                            }

                            Logger
                                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                                .ForContext("Url", websiteAuditCrawl.Url)
                                .ForContext("Status", websiteAuditCrawl.Status)
                                .Warning("Terminate Zombie Audits: Stopped Zombie Audit");

                            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                            websiteAuditCrawl.Status = WebsiteAuditorStatus.Stopped;
                            websiteAuditCrawl.StoppedReason =
                                "Audit failed to stop when requested."; // Zombie audit
                            _mainDatabaseSession.ExecuteCommand(
                                new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));
                            continue;
                        
                        case WebsiteAuditorStatus.Pausing:
                            // A crawl stuck in Pausing past the limit is recorded as Paused, with
                            // its reason stored in StoppedReason.
                            shouldQueueNextCrawl = DisposeZombieAuditIfStuckForMoreThanAllowedTime(websiteAuditCrawl,
                                MaximumTimeAnAuditCanBeStuckForSeconds);

                            if (!shouldQueueNextCrawl)
                            {
                                continue;
                            }

                            Logger
                                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                                .ForContext("Url", websiteAuditCrawl.Url)
                                .ForContext("Status", websiteAuditCrawl.Status)
                                .Warning("Terminate Zombie Audits: Paused Zombie Audit");

                            websiteAuditCrawl.SavedStatusAt = DateTime.Now;
                            websiteAuditCrawl.Status = WebsiteAuditorStatus.Paused;
                            websiteAuditCrawl.StoppedReason = "Audit failed to pause when requested.";

                            _mainDatabaseSession.ExecuteCommand(
                                new UpdateWebsiteAuditCrawlStatusCommand(websiteAuditCrawl));
                            continue;
                        
                        case WebsiteAuditorStatus.Interrupted:
                        case WebsiteAuditorStatus.ConnectionInterrupted:
                            // Interrupted crawls past the limit are disposed without any status
                            // write, so the row keeps its interrupted status.
                            shouldQueueNextCrawl = DisposeZombieAuditIfStuckForMoreThanAllowedTime(websiteAuditCrawl,
                                MaximumTimeAnAuditCanBeStuckForSeconds);

                            if (!shouldQueueNextCrawl)
                            {
                                continue;
                            }

                            Logger
                                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                                .ForContext("Url", websiteAuditCrawl.Url)
                                .ForContext("Status", websiteAuditCrawl.Status)
                                .Warning("Terminate Zombie Audits: Disposing Interrupted Zombie Audit");

                            DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                            continue;
                        
                        case WebsiteAuditorStatus.Paused:
                        case WebsiteAuditorStatus.Finished:
                        case WebsiteAuditorStatus.Cancelling:
                        case WebsiteAuditorStatus.Stopped:
                        case WebsiteAuditorStatus.Complete:
                        case WebsiteAuditorStatus.Error:
                        case WebsiteAuditorStatus.Cancelled:
                        case WebsiteAuditorStatus.PausedAiComplete:
                        case WebsiteAuditorStatus.CancelledAiComplete:
                            // When the row already shows a finished, paused or cancelled state
                            // while the processor is still live, it is disposed at once with no
                            // stuck window.
                            Logger
                                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                                .ForContext("Url", websiteAuditCrawl.Url)
                                .ForContext("Status", websiteAuditCrawl.Status)
                                .Warning("Terminate Zombie Audits: Disposing {Status} Zombie Audit", websiteAuditCrawl.Status);
                            DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                            shouldQueueNextCrawl = true; // Stopped thread so check if can queue next audit
                            continue;
                        
                        default:
                            // Any status not listed is ignored for this pass and its counter is
                            // left unchanged.
                            continue;
                    }
                }

                //It's stopped or paused then
                shouldQueueNextCrawl = DisposeZombieAuditIfStuckForMoreThanAllowedTime(websiteAuditCrawl,
                    MaximumTimeAnAuditCanBeStuckForSeconds);

                // A stopped processor gets the one-hour window. Once that is exceeded it is
                // already disposed inside the helper, so this second removal finds nothing left to
                // remove.
                if (shouldQueueNextCrawl)
                {
                    Logger
                        .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                        .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                        .ForContext("Url", websiteAuditCrawl.Url)
                        .ForContext("Status", websiteAuditCrawl.Status)
                        .Warning("Terminate Zombie Audits: Disposing Already Stopped Zombie Audit");

                    DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
                }
            }

            // True tells CheckForNewAuditsAsync to end the pass, so nothing starts on the same
            // tick as a disposal.
            return shouldQueueNextCrawl;
        }
        catch (Exception e)
        {
            // Any exception is logged as fatal and false is returned, so the pass carries on to
            // the capacity checks.
            Logger.Fatal(e, "[AuditSchedulerHostedService.TerminateZombieAudits] Terminate Zombie Audits: Error Whilst Terminating Zombie Audits");
        }

        return false;
    }

    /// <summary>
    /// Does nothing for an id that has no counter. Called before a start, on a Started sighting,
    /// and after every removal.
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
            Logger.Error(e, "[AuditSchedulerHostedService.RemoveZombieAudit] Terminate Zombie Audits: Error Check If Audit is Stuck {WebsiteAuditCrawlId}", websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// The stored value counts checks, not seconds, and is multiplied by the tick length before
    /// comparing. The first sighting stores 1 and returns false, and each later sighting within the
    /// limit adds 1. Once over the limit, the processor is disposed, which also clears its counter
    /// through RemoveZombieAudit, and true is returned.
    /// </summary>
    private bool DisposeZombieAuditIfStuckForMoreThanAllowedTime(WebsiteAuditCrawl websiteAuditCrawl, int maximumTimeAnAuditCanBeStuckForSeconds)
    {
        try
        {
            if (_stuckWebsiteAuditProcessors.TryGetValue(websiteAuditCrawl.Id, out var seconds))
            {
                if (seconds * NumberOfSecondsToCheckForNewAudits > maximumTimeAnAuditCanBeStuckForSeconds)
                {
                    Logger
                        .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
                        .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                        .ForContext("Url", websiteAuditCrawl.Url)
                        .ForContext("Status", websiteAuditCrawl.Status)
                        .Warning(
                        "Terminate Zombie Audits: Disposing audit that has been Stuck for more than {Seconds} seconds",
                        MaximumTimeAnAuditCanBeStuckForSeconds);

                    DisposeAndRemoveRunningAudit(websiteAuditCrawl.Id);

                    return true;
                }

                _stuckWebsiteAuditProcessors[websiteAuditCrawl.Id]++;
            }
            else
            {
                _stuckWebsiteAuditProcessors.Add(websiteAuditCrawl.Id, 1);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.DisposeZombieAuditIfStuckForMoreThanAllowedTime] Terminate Zombie Audits: Error Check If Audit is Stuck {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
        }

        return false;
    }

    /// <summary>
    /// On cloud the license is always treated as valid. Otherwise the license context is resolved
    /// from a new scope on every call.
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
    /// Returns at the first failing check: the failed-check flag, an expired or None subscription,
    /// a missing or zero user id, None from GetSubscriptionLicense, the wrong type for the install
    /// kind, and missing machine data or the wrong machine status. For example, desktop with Annual
    /// and status Licence gives true, while desktop with Cloud gives false.
    /// </summary>
    internal static bool EvaluateLicenseValidity(ILicenseClientContext licenseClientContext, Settings settings, bool isDesktop)
    {
        if (settings.LicenseCheckFailed)
        {
            return false;
        }

        if (licenseClientContext.SubscriptionLicense.Expired)
        {
            return false;
        }

        if (licenseClientContext.SubscriptionLicense.Type == LicenseType.None)
        {
            return false;
        }

        if (!settings.UserId.HasValue || settings.UserId == 0)
        {
            return false;
        }

        var subscriptionLicense = licenseClientContext.GetSubscriptionLicense();
        if (subscriptionLicense.Type == LicenseType.None)
        {
            return false;
        }

        // Desktop needs a real auditing license; cloud licenses don't apply on desktop.
        if (isDesktop &&
            subscriptionLicense.Type != LicenseType.Monthly &&
            subscriptionLicense.Type != LicenseType.Annual &&
            subscriptionLicense.Type != LicenseType.ContractualMonthly &&
            subscriptionLicense.Type != LicenseType.Auto &&
            subscriptionLicense.Type != LicenseType.AutoImmediate)
        {
            return false;
        }
        if (!isDesktop && subscriptionLicense.Type != LicenseType.Cloud)
        {
            return false;
        }

        // Machine registration decides whether this installation is licensed to work right now.
        var userMachineLicenseData = licenseClientContext.UserMachineLicenseData;
        if (userMachineLicenseData == null)
        {
            return false;
        }

        // Licence and LicenceAutomatic (reassigned to a new machine id) both allow crawling.
        return userMachineLicenseData.UserMachineStatus is UserMachineStatus.LicenceAutomatic or UserMachineStatus.Licence;
    }

    /// <summary>
    /// Throws OperationCanceledException only when the service's own token, cancelled in Dispose,
    /// is set. The host's stopping token is not consulted.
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
    /// Safe to call more than once. Errors from cancelling or disposing are swallowed so
    /// base.Dispose always runs. Running processors are not disposed here.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // Cancelling before disposing means StartAudit tasks that have not run yet see a
            // cancelled token instead of a disposed source.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _newAuditSemaphore?.Dispose();
        }
        catch
        {
            // ignored
        }
        base.Dispose();
    }

    private void DisposeAndRemoveRunningAudits()
    {
        // Works from a copied id array, because each removal changes the live map.
        var auditIds = GetRunningAuditIdsSnapshot();
        foreach (var websiteAuditCrawlId in auditIds)
        {
            DisposeAndRemoveRunningAudit(websiteAuditCrawlId);
        }
    }

    /// <summary>
    /// Copies the keys under the lock so callers can loop while entries are removed.
    /// </summary>
    private long[] GetRunningAuditIdsSnapshot()
    {
        lock (_runningAudits)
        {
            return _runningAudits.Keys.ToArray();
        }
    }

    private WebsiteAuditProcessor[] GetRunningAuditProcessorsSnapshot()
    {
        lock (_runningAudits)
        {
            return _runningAudits.Values.ToArray();
        }
    }

    /// <summary>
    /// Removes under the lock, then detaches the same nine handlers StartAudit attached and
    /// disposes outside the lock, so a slow Dispose does not block other map access. An unknown id
    /// only triggers the counter reset, which runs even when disposal throws.
    /// </summary>
    private void DisposeAndRemoveRunningAudit(long websiteAuditCrawlId)
    {
        try
        {
            WebsiteAuditProcessor? websiteAuditProcessor;
            lock (_runningAudits)
            {
                _runningAudits.Remove(websiteAuditCrawlId, out websiteAuditProcessor);
            }

            if (websiteAuditProcessor != null)
            {
                websiteAuditProcessor.Initializing -= Initializing;
                websiteAuditProcessor.Paused -= Paused;
                websiteAuditProcessor.Cancelled -= Cancelled;
                websiteAuditProcessor.ConnectionInterrupted -= ConnectionInterrupted;
                websiteAuditProcessor.Started -= Started;
                websiteAuditProcessor.Stopped -= Stopped;
                websiteAuditProcessor.Finished -= Finished;
                websiteAuditProcessor.Complete -= Complete;
                websiteAuditProcessor.Error -= Error;

                websiteAuditProcessor.Dispose();
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "[AuditSchedulerHostedService.DisposeAndRemoveRunningAudit] Error stopping audit {websiteAuditCrawlId}", websiteAuditCrawlId);
        }
        RemoveZombieAudit(websiteAuditCrawlId);
    }
}
