/*
 * Spreads page-rendering requests over a fixed set of ChromeProcess instances, each limited to
 * three concurrent pages, and watches and restarts those processes in the background. A caller of
 * GetResponse first takes a pool-wide permit, then claims a slot on the first running, unsuspended
 * process, hands the request to it, and returns both permits in a finally block. A timer runs
 * periodic health checks that count consecutive failures per process. Past a threshold, and within
 * an hourly restart budget, a failing process is suspended, drained and restarted. Dispose sets a
 * shared flag and cancels a shared token, and the request and health paths check both before doing
 * work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Timer = System.Threading.Timer;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// Every per-process dictionary is keyed by the same ChromeProcess instances that the constructor
/// creates, so a process must be registered in all of them before the health timer fires or a
/// request arrives.
/// </summary>
public sealed class ChromeProcessPool : IDisposable
{
    /// <summary>
    /// Per-process page capacity. It sets the size of each slot semaphore, is the divisor in
    /// GetChromeProcessCount, and is the slot count restored after a successful restart.
    /// </summary>
    private const int MaxPagesPerProcess = 3;

    /// <summary>
    /// These templates are both the Serilog message template and the key passed to
    /// RepeatedEventLog.ShouldLog before each warning is written.
    /// </summary>
    internal const string GetResponseFailedTemplate = "Error getting response from Chrome process {Url}";
    internal const string SemaphoreFullTemplate = "{SemaphoreType} semaphore release attempted when already at maximum count";
    internal const string SemaphoreReleaseFailedTemplate = "Unexpected error releasing {SemaphoreType} semaphore";

    private readonly ChromeProcessHealthOptions _healthOptions;
    private readonly Timer _healthCheckTimer;
    /// <summary>
    /// Consecutive failed health checks per process. A healthy check or a successful restart resets
    /// it to zero, and it is compared against MaxConsecutiveFailures.
    /// </summary>
    private readonly ConcurrentDictionary<ChromeProcess, int> _processFailureCounts;
    /// <summary>
    /// UTC times of automatic restarts per process, oldest first. Each queue is locked on itself
    /// when read or written, because the concurrent dictionary protects only the lookup, not the
    /// queue inside it.
    /// </summary>
    private readonly ConcurrentDictionary<ChromeProcess, Queue<DateTime>> _processRestartHistory;
    /// <summary>
    /// Becomes true once a "restart blocked" message has been written for a process. The message
    /// then appears once per failing streak, until a healthy check or a successful restart clears
    /// the flag.
    /// </summary>
    private readonly ConcurrentDictionary<ChromeProcess, bool> _restartBlockedLogged;
    /// <summary>
    /// A plain field passed by ref to ShouldLogPoolUnavailable; EvaluatePoolAvailability is its
    /// only user.
    /// </summary>
    private bool _poolUnavailableLogged;
    private readonly bool _isCloud;
    /// <summary>
    /// Guards against overlapping timer ticks checking the same process. It is flipped from false
    /// to true atomically before a check and set back in a finally.
    /// </summary>
    private readonly ConcurrentDictionary<ChromeProcess, bool> _processHealthCheckInProgress;
    /// <summary>
    /// Cancelled in Dispose. Health checks and GetResponse read its token to stop early, always
    /// after testing _disposed in the same condition.
    /// </summary>
    private readonly CancellationTokenSource _healthMonitoringCancellation;
    private readonly List<ChromeProcess> _chromeProcesses;
    private readonly ConcurrentDictionary<ChromeProcess, ProcessState> _processStates;
    /// <summary>
    /// Pool-wide admission gate sized to numberOfPages, separate from the per-process slot
    /// semaphores. A caller must hold one permit here before trying any process slot.
    /// </summary>
    private readonly SemaphoreSlim _processAvailableSemaphore;
    private readonly ILogger _logger;
    /// <summary>
    /// Number of processes, computed by GetChromeProcessCount from numberOfPages.
    /// </summary>
    private readonly int _poolSize;

    /// <summary>
    /// Slot bookkeeping for one process. SlotSemaphore is the gate that GetResponse actually
    /// claims, using non-blocking waits. AvailableSlots is adjusted alongside it with Interlocked
    /// operations, and it is what IsRunning and GetHealthStats read.
    /// </summary>
    private sealed class ProcessState
    {
        public int AvailableSlots; // atomic counter
        public volatile bool Suspended; // Set during restart so this process takes no new work
        public readonly SemaphoreSlim SlotSemaphore; // semaphore representing the same count

        public ProcessState(int slots)
        {
            AvailableSlots = slots;
            Suspended = false;
            SlotSemaphore = new SemaphoreSlim(slots, slots);
        }
    }


    /// <summary>
    /// numberOfPages sets the pool permit count and, through GetChromeProcessCount, how many
    /// processes are created. Chrome is not launched here; InitializeAsync does that.
    /// </summary>
    public ChromeProcessPool(
        ChromeProcessOptions chromeProcessOptions,
        int numberOfPages = 4,
        ChromeProcessHealthOptions healthOptions = null)

    {
        _logger = chromeProcessOptions.Logger.ForContext(GetType());
        _isCloud = chromeProcessOptions.DalrotixConfig?.IsCloud ?? false;
        _poolSize = GetChromeProcessCount(numberOfPages);
        _healthOptions = healthOptions ?? new ChromeProcessHealthOptions();


        _logger.Information("Creating Chrome process pool with {NumberOfPages} pages requiring {PoolSize} processes",
            numberOfPages, _poolSize);

        _chromeProcesses = new List<ChromeProcess>();
        _processStates = new ConcurrentDictionary<ChromeProcess, ProcessState>();
        _processAvailableSemaphore = new SemaphoreSlim(numberOfPages, numberOfPages);

        _processFailureCounts = new ConcurrentDictionary<ChromeProcess, int>();
        _processRestartHistory = new ConcurrentDictionary<ChromeProcess, Queue<DateTime>>();
        _processHealthCheckInProgress = new ConcurrentDictionary<ChromeProcess, bool>();
        _restartBlockedLogged = new ConcurrentDictionary<ChromeProcess, bool>();
        _healthMonitoringCancellation = new CancellationTokenSource();

        // Each process gets three slots, so for numberOfPages 4 the loop runs twice, giving six
        // slots behind four pool permits. The health timer is created after this loop, with a due
        // time equal to its period. It first fires one interval later and indexes these
        // dictionaries, so they must be filled first.
        for (var i = 0; i < _poolSize; i++)
        {
            var chromeProcess = new ChromeProcess(chromeProcessOptions);
            _chromeProcesses.Add(chromeProcess);
            _processStates[chromeProcess] = new ProcessState(MaxPagesPerProcess);

            // Initialize health tracking
            _processFailureCounts[chromeProcess] = 0;
            _processRestartHistory[chromeProcess] = new Queue<DateTime>();
            _processHealthCheckInProgress[chromeProcess] = false;
            _restartBlockedLogged[chromeProcess] = false;
        }

        // Start health monitoring
        _healthCheckTimer = new Timer(PerformHealthCheck, null, _healthOptions.HealthCheckInterval,
            _healthOptions.HealthCheckInterval);

        _logger.Information("Chrome process pool creation completed - {ProcessCount} processes with health monitoring enabled",
            _chromeProcesses.Count);
    }

    /// <summary>
    /// Rounds up: 1 to 3 pages give one process, 4 gives ceil(1.33) = 2, and 7 gives 3. Zero or a
    /// negative count gives no processes.
    /// </summary>
    private static int GetChromeProcessCount(int numberOfPages) =>
        numberOfPages <= 0 ? 0 : (int)Math.Ceiling(numberOfPages / (double)MaxPagesPerProcess);

    public bool IsDisposed => _disposed;
    /// <summary>
    /// True only when some process could take work right now: running, not suspended, and with
    /// AvailableSlots above zero. After disposal it returns false before touching the cleared
    /// collections.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            if (_disposed)
            {
                return false;
            }

            foreach (var process in _chromeProcesses)
            {
                var state = _processStates[process];
                if (process.IsRunning && !state.Suspended && state.AvailableSlots > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Counts processes that report IsRunning, including suspended ones and ones with no free slot.
    /// After disposal the list is empty, so it yields zero.
    /// </summary>
    public int HealthyProcessCount
    {
        get
        {
            var count = 0;
            foreach (var process in _chromeProcesses)
            {
                if (process.IsRunning)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Builds a snapshot without locking, so its counts may mix states from concurrent requests.
    /// LastHealthCheckTime is stamped with the time of this call, not the time of the last timer
    /// run. A disposed pool returns a default instance.
    /// </summary>
    public ChromeProcessPoolHealthStats GetHealthStats()
    {
        if (_disposed)
        {
            _logger.Warning("Attempted to get health stats from disposed ChromeProcessPool {PoolSize}", _poolSize);
            return new ChromeProcessPoolHealthStats();
        }

        var healthyCount = 0;
        var unhealthyCount = 0;
        var totalAvailableSlots = 0;

        foreach (var process in _chromeProcesses)
        {
            if (process.IsRunning)
            {
                healthyCount++;
            }
            else
            {
                unhealthyCount++;
            }

            totalAvailableSlots += _processStates[process].AvailableSlots;
        }

        var processesWithFailures = 0;
        foreach (var kvp in _processFailureCounts)
        {
            if (kvp.Value > 0)
            {
                processesWithFailures++;
            }
        }

        return new ChromeProcessPoolHealthStats
        {
            TotalProcesses = _chromeProcesses.Count,
            HealthyProcesses = healthyCount,
            UnhealthyProcesses = unhealthyCount,
            ProcessesWithFailures = processesWithFailures,
            TotalAvailableSlots = totalAvailableSlots,
            LastHealthCheckTime = DateTime.UtcNow
        };
    }




    /// <summary>
    /// Launches every process in parallel on the thread pool. A process that throws, or is not
    /// running afterwards, makes its task fail. Task.WhenAll then throws, and the catch logs it at
    /// Debug, so the method completes normally and the other processes stay as launched. Later
    /// health checks treat a process that is not running as unhealthy.
    /// </summary>
    public async Task InitializeAsync(bool headless = true)
    {
        try
        {
            _logger.Information("Initializing Chrome Process Pool with {PoolSize} processes", _poolSize);

            var initTasks = _chromeProcesses.Select(process =>
                Task.Run(() =>
                {
                    try
                    {
                        process.LaunchNewChromeInstance(headless);
                    }
                    catch (Exception processEx)
                    {
                        _logger.Error(processEx, "Failed to launch Chrome process {ChromeProcessId}", process.ChromeProcessId);
                    }

                    // Checked even after a caught launch exception, so a failed launch always ends
                    // as a faulted task.
                    if (!process.IsRunning)
                    {
                        _logger.Debug("Failed to launch Chrome process {ChromeProcessId}", process.ChromeProcessId);
                        throw new InvalidOperationException("Failed to launch Chrome process");
                    }
                }));

            await Task.WhenAll(initTasks).ConfigureAwait(false);

            _logger.Information("Chrome Process Pool initialized successfully");
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Failed to Initialize Chrome Pool {PoolSize}", _poolSize);
        }
    }

    /// <summary>
    /// The first disposal check throws, but every failure after it returns null instead: no usable
    /// process, disposal during the request, or an error inside the process. The wait for a pool
    /// permit has no timeout.
    /// </summary>
    public ChromeSessionResponse GetResponse(UriCache uriCache, Uri uri, UriSource uriSource,
        IWebsiteAuditorConfiguration config, CdnHostDecisionMaker cdnHostDecisionMaker,
        ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets, ConcurrentDictionary<long, ParsedScript> parsedScripts,
        ILogger logger, ExternalHostDecisionMaker externalHostDecisionMaker = null, string acceptedLanguage = null,
        bool enablePerformance = false, ChromeProfilingOptions profilingOptions = null,
        RenderWaitLedger renderWaitLedger = null)
    {
        // Early disposal check
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ChromeProcessPool), "Chrome process pool has been disposed");
        }

        // These tell the finally block which permits this call actually holds, so only acquired
        // permits are returned.
        var poolSemaphoreAcquired = false;
        ChromeProcess availableProcess = null;
        ProcessState selectedState = null;

        try
        {
            // Check disposal before acquiring semaphore
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ChromeProcessPool), "Chrome process pool has been disposed");
            }

            // Block until a pool slot is available
            _processAvailableSemaphore.Wait();
            // If the semaphore has been disposed, Wait throws ObjectDisposedException, and the
            // catch below turns that into null.
            poolSemaphoreAcquired = true;

            // Check disposal and cancellation again after acquiring semaphore
            if (_disposed || _healthMonitoringCancellation.Token.IsCancellationRequested)
            {
                _logger.Warning("Pool disposed or cancellation requested after acquiring semaphore");
                return null;
            }

            // Take the first running, non-suspended process that has a free slot
            foreach (var process in _chromeProcesses)
            {
                // Check disposal during loop iteration
                if (_disposed || _healthMonitoringCancellation.Token.IsCancellationRequested)
                {
                    return null;
                }

                // Wait(0) claims a slot without blocking, so a full process is skipped at once.
                // The first process in list order with a free slot wins, so earlier processes fill
                // first. A process whose id is -1 is skipped.
                var state = _processStates[process];
                if (!state.Suspended &&
                    process.IsRunning &&
                    process.ChromeProcessId != -1 &&
                    state.SlotSemaphore.Wait(0))
                {
                    availableProcess = process;
                    selectedState = state;
                    Interlocked.Decrement(ref state.AvailableSlots);
                    break;
                }
            }

            // Final disposal check before proceeding
            if (_disposed || _healthMonitoringCancellation.Token.IsCancellationRequested)
            {
                return null;
            }

            // This can happen even while a pool permit is held, when every process is suspended,
            // stopped or full. The InvalidOperationException is caught below and yields null.
            if (availableProcess == null)
            {
                throw new InvalidOperationException("No Chrome process slot available");
            }

            // Runs while this request's slot is held, so that slot stays counted as used during
            // any restart.
            availableProcess.RestartIfNeeded();

            // A second launch attempt. An InvalidOperationException from here also ends as null,
            // with no log entry.
            if (!availableProcess.IsRunning)
            {
                _logger.Warning("Chrome process not running, attempting restart {ChromeProcessId}", availableProcess.ChromeProcessId);
                availableProcess.LaunchNewChromeInstance();
                if (!availableProcess.IsRunning)
                {
                    throw new InvalidOperationException("Chrome process failed to start");
                }
            }

            return availableProcess.GetResponse(uriCache, uri, uriSource, config, cdnHostDecisionMaker, parsedStyleSheets, parsedScripts, logger, externalHostDecisionMaker,
                acceptedLanguage, enablePerformance, profilingOptions, renderWaitLedger);
        }
        catch (ObjectDisposedException ex)
        {
            // Handle disposal gracefully - this can happen during concurrent disposal
            _logger.Warning(ex, "ChromeProcessPool was disposed during request to {Url}", uri);
            return null;
        }
        catch (InvalidOperationException)
        {
            // No usable process - no response for this request
            return null;
        }
        catch (Exception ex)
        {
            // Other failures are logged only when RepeatedEventLog.ShouldLog allows it for this
            // template and exception. A null config selects RepeatedEventLog.None.
            if (RepeatedEventsOf(config).ShouldLog(_logger, GetResponseFailedTemplate, ex))
            {
                _logger.Warning(ex, GetResponseFailedTemplate, uri);
            }

            return null;
        }
        finally
        {
            // The process slot is returned before the pool permit, so a caller woken by the pool
            // permit can find the freed slot.
            if (selectedState != null)
            {
                Interlocked.Increment(ref selectedState.AvailableSlots);
                SafeReleaseSemaphore(selectedState.SlotSemaphore, logger, "process slot", config);
            }

            if (poolSemaphoreAcquired)
            {
                SafeReleaseSemaphore(_processAvailableSemaphore, logger, "pool", config);
            }
        }
    }

    /// <summary>
    /// Does nothing once the pool is disposed, because Dispose has already disposed the semaphores.
    /// Release failures are never rethrown. A release past the semaphore's maximum raises
    /// SemaphoreFullException and goes to LogSemaphoreFull; any other exception goes to
    /// LogSemaphoreReleaseFailed.
    /// </summary>
    private void SafeReleaseSemaphore(SemaphoreSlim semaphore, ILogger logger, string semaphoreType, IWebsiteAuditorConfiguration config)
    {
        // Early exit if already disposed
        if (_disposed)
        {
            return;
        }

        try
        {
            semaphore?.Release();
        }
        catch (ObjectDisposedException)
        {
            // Semaphore was disposed between check and release - safe to ignore
            logger?.Warning("{SemaphoreType} semaphore was disposed before Release could be called", semaphoreType);
        }
        catch (SemaphoreFullException ex)
        {
            LogSemaphoreFull(ex, logger, semaphoreType, config);
        }
        catch (Exception ex)
        {
            // Log unexpected exceptions but don't crash
            LogSemaphoreReleaseFailed(ex, logger, semaphoreType, config);
        }
    }

    /// <summary>
    /// A null logger skips logging. The semaphore type is passed to ShouldLog together with the
    /// template and the exception.
    /// </summary>
    internal static void LogSemaphoreFull(Exception ex, ILogger logger, string semaphoreType, IWebsiteAuditorConfiguration config)
    {
        if (logger is null)
        {
            return;
        }

        if (RepeatedEventsOf(config).ShouldLog(logger, SemaphoreFullTemplate, ex, semaphoreType))
        {
            logger.Warning(ex, SemaphoreFullTemplate, semaphoreType);
        }
    }

    /// <summary>
    /// Same pattern as LogSemaphoreFull, but for release errors other than a full semaphore.
    /// </summary>
    internal static void LogSemaphoreReleaseFailed(Exception ex, ILogger logger, string semaphoreType, IWebsiteAuditorConfiguration config)
    {
        if (logger is null)
        {
            return;
        }

        if (RepeatedEventsOf(config).ShouldLog(logger, SemaphoreReleaseFailedTemplate, ex, semaphoreType))
        {
            logger.Warning(ex, SemaphoreReleaseFailedTemplate, semaphoreType);
        }
    }

    /// <summary>
    /// Lets callers without a configuration still go through RepeatedEventLog, using its None
    /// instance.
    /// </summary>
    private static RepeatedEventLog RepeatedEventsOf(IWebsiteAuditorConfiguration config)
    {
        return config == null ? RepeatedEventLog.None : RepeatedEventLog.For(config);
    }

    /// <summary>
    /// Calls RestartIfNeeded on each process in parallel and blocks until all finish. Unlike
    /// automatic restarts, it does not suspend processes, drain slots or record restart history, so
    /// it does not count against MaxRestartsPerHour. Errors are logged per process and do not stop
    /// the others.
    /// </summary>
    public void RestartAll()
    {
        _logger.Information("Restarting all Chrome processes in pool");
        Parallel.ForEach(_chromeProcesses, process =>
        {
            try
            {
                if (_disposed || _healthMonitoringCancellation.Token.IsCancellationRequested)
                {
                    return;
                }

                process.RestartIfNeeded();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to restart Chrome process {ChromeProcessId}", process.ChromeProcessId);
            }
        });
    }

    /// <summary>
    /// Volatile, so GetResponse, timer callbacks and Dispose see the flag promptly without taking
    /// _disposeLock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// A System.Threading.Lock, entered with EnterScope so that the using statement releases it on
    /// every exit.
    /// </summary>
    private readonly Lock _disposeLock = new();

    /// <summary>
    /// Order matters here. The flag and the token are set first so new requests and health checks
    /// bail out. The timer is then stopped, and a short sleep lets a running callback notice the
    /// change. Only after that are the processes closed and the semaphores disposed. A repeated
    /// call, or a concurrent one that takes the lock second, returns without doing anything.
    /// </summary>
    public void Dispose()
    {
        // Early exit if already disposed
        if (_disposed)
        {
            return;
        }

        using var lockScope = _disposeLock.EnterScope();

        // Double-check after acquiring lock
        if (_disposed)
        {
            return;
        }

        // Set under the lock and before any teardown, so the double check above lets exactly one
        // caller proceed.
        _disposed = true;

        _logger.Information("Disposing Chrome Process Pool with health monitoring");

        try
        {
            _healthMonitoringCancellation?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error cancelling health monitoring {PoolSize}", _poolSize);
        }

        try
        {
            _healthCheckTimer?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error disposing health check timer {PoolSize}", _poolSize);
        }
        
        // Timer.Dispose without a wait handle does not wait for a callback that is already
        // running. This pause gives such a callback time to see the cancelled token before the
        // processes and semaphores go away.
        Thread.Sleep(100); // quick wait to let health check timer/monitoring thread wind down       

        foreach (var process in _chromeProcesses)
        {
            try
            {
                process.Close();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error closing Chrome process during disposal {ChromeProcessId}", process.ChromeProcessId);
            }
        }

        try
        {
            // From here on SafeReleaseSemaphore no longer releases anything, because _disposed is
            // already true.
            _processAvailableSemaphore?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error disposing pool semaphore {PoolSize}", _poolSize);
        }

        try
        {
            _healthMonitoringCancellation?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error disposing health monitoring cancellation token {PoolSize}", _poolSize);
        }

        foreach (var kvp in _processStates)
        {
            try
            {
                kvp.Value.SlotSemaphore.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error disposing process slot semaphore {ChromeProcessId}", kvp.Key.ChromeProcessId);
            }
        }

        // Emptying the list leaves IsRunning and HealthyProcessCount with nothing to enumerate.
        _chromeProcesses.Clear();
        _processFailureCounts.Clear();
        _processRestartHistory.Clear();
        _processHealthCheckInProgress.Clear();
        _restartBlockedLogged.Clear();
        _processStates.Clear();

        _logger.Information("Chrome Process Pool disposal completed");
    }

    #region Health Monitoring Methods

    // Health monitoring timer callback
    private async void PerformHealthCheck(object _)
    {
        // Simple check to avoid starting health check if we're disposing
        if (_disposed || _healthMonitoringCancellation.Token.IsCancellationRequested)
        {
            return;
        }

        // Quick health check for all processes with timeout protection
        var healthTasks = _chromeProcesses.Select(async process =>
        {
            // Double-check cancellation status within each task
            if (_disposed || _healthMonitoringCancellation.Token.IsCancellationRequested)
            {
                return;
            }

            // Succeeds only if the flag is false. A process whose previous check has not finished
            // is skipped this tick, and so is a key already removed by Dispose.
            if (!_processHealthCheckInProgress.TryUpdate(process, true, false))
            {
                return;
            }

            try
            {
                await CheckProcessHealthAsync(process, _healthMonitoringCancellation.Token).ConfigureAwait(false);
            }
            finally
            {
                // Reset in the finally block so that a thrown check cannot leave the process
                // skipped on every later tick.
                _processHealthCheckInProgress[process] = false;
            }
        });

        await Task.WhenAll(healthTasks).ConfigureAwait(false);

        // Runs only after every process check of this tick has finished, so it sees the states
        // left by any restarts.
        EvaluatePoolAvailability();
    }

    private void EvaluatePoolAvailability()
    {
        if (_disposed)
        {
            return;
        }

        var shouldLog = ShouldLogPoolUnavailable(_chromeProcesses.Any(process => process.IsRunning), ref _poolUnavailableLogged);
        if (shouldLog)
        {
            LogPoolUnavailable(_logger, _isCloud, _chromeProcesses.Count);
        }
    }

    /// <summary>
    /// Logged at Error level in cloud deployments and at Warning otherwise; LogRestartBlocked uses
    /// the same split.
    /// </summary>
    internal static void LogPoolUnavailable(ILogger logger, bool isCloud, int totalProcesses)
    {
        if (isCloud)
        {
            logger.Error("No Chrome process in the pool is running ({TotalProcesses} processes); the pool cannot serve requests and crawling cannot proceed", totalProcesses);
        }
        else
        {
            logger.Warning("No Chrome process in the pool is running ({TotalProcesses} processes); the pool cannot serve requests and crawling cannot proceed", totalProcesses);
        }
    }

    /// <summary>
    /// Edge-triggered: returns true only on the first tick that finds no running process, then
    /// false until some process runs again and resets the flag. For ticks seeing none, none, one,
    /// none it returns true, false, false, true.
    /// </summary>
    internal static bool ShouldLogPoolUnavailable(bool anyProcessRunning, ref bool poolUnavailableLogged)
    {
        if (anyProcessRunning)
        {
            poolUnavailableLogged = false;
            return false;
        }

        if (poolUnavailableLogged)
        {
            return false;
        }

        poolUnavailableLogged = true;
        return true;
    }

    /// <summary>
    /// The linked source cancels after HealthCheckTimeout or when the pool's token is cancelled.
    /// Only cancellation of the pool's token is treated as shutdown, and ObjectDisposedException is
    /// ignored. Any other exception counts as a failure and goes to HandleUnhealthyProcessAsync.
    /// </summary>
    private async Task CheckProcessHealthAsync(ChromeProcess process, CancellationToken cancellationToken)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(_healthOptions.HealthCheckTimeout);

            var isHealthy = await IsProcessHealthyAsync(process, timeoutCts.Token).ConfigureAwait(false);

            // A single healthy result ends the failure streak and re-arms the restart-blocked
            // message.
            if (isHealthy)
            {
                // Reset failure count on successful health check
                _processFailureCounts[process] = 0;
                ClearRestartBlockedLog(_restartBlockedLogged, process);
            }
            else
            {
                await HandleUnhealthyProcessAsync(process).ConfigureAwait(false);
            }
        }
        catch (ObjectDisposedException)
        {
            // Resource was disposed during health check - expected during shutdown
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.Warning("IsProcessHealthyAsync operation cancelled {ChromeProcessId}", process.ChromeProcessId);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Health check failed for Chrome process {ChromeProcessId}", process.ChromeProcessId);
            await HandleUnhealthyProcessAsync(process).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Never throws: every exception, including cancellation, yields false. A process is healthy
    /// only if it reports IsRunning and the token is not cancelled when the thread-pool task runs.
    /// If the token is already cancelled, Task.Run returns a cancelled task and the await throws
    /// into the catch.
    /// </summary>
    private async Task<bool> IsProcessHealthyAsync(ChromeProcess process, CancellationToken cancellationToken)
    {
        try
        {
            // Check 1: Basic process running status
            if (!process.IsRunning)
            {
                _logger.Warning("Chrome process {ChromeProcessId} is not running", process.ChromeProcessId);
                return false;
            }

            // Check 2: Simple communication test (with timeout and cancellation)
            return await Task.Run(() =>
            {
                // Quick check to see if process is still responsive
                return process.IsRunning && !cancellationToken.IsCancellationRequested;
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Health check operation failed for Chrome process {ChromeProcessId}", process.ChromeProcessId);
            return false;
        }
    }

    /// <summary>
    /// AddOrUpdate increments the count atomically and recreates a missing entry at 1. With the
    /// factory's MaxConsecutiveFailures of 3, the first two failures only log and the third tries a
    /// restart if allowed. Each later failure tries again while the streak lasts, because only a
    /// healthy check or a successful restart resets the count.
    /// </summary>
    private async Task HandleUnhealthyProcessAsync(ChromeProcess process)
    {
        var failureCount = _processFailureCounts.AddOrUpdate(process, 1, (key, value) => value + 1);

        _logger.Warning("Chrome process {ChromeProcessId} failed health check (failure count: {FailureCount})",
            process.ChromeProcessId, failureCount);

        // Attempt restart if failure threshold reached and auto-restart is enabled
        if (failureCount >= _healthOptions.MaxConsecutiveFailures)
        {
            if (_healthOptions.EnableAutoRestart && CanRestartProcess(process))
            {
                _logger.Information(
                    "Attempting automatic restart of Chrome process {ChromeProcessId} after {FailureCount} consecutive failures",
                    process.ChromeProcessId, failureCount);

                await RestartUnhealthyProcessAsync(process).ConfigureAwait(false);
            }
            else if (ShouldLogRestartBlocked(_restartBlockedLogged, process))
            {
                LogRestartBlocked(_logger, _isCloud, process.ChromeProcessId);
            }
        }
    }

    internal static void LogRestartBlocked(ILogger logger, bool isCloud, int chromeProcessId)
    {
        if (isCloud)
        {
            logger.Error("Chrome process {ChromeProcessId} has exceeded maximum failures but restart is disabled or rate-limited", chromeProcessId);
        }
        else
        {
            logger.Warning("Chrome process {ChromeProcessId} has exceeded maximum failures but restart is disabled or rate-limited", chromeProcessId);
        }
    }

    /// <summary>
    /// Returns true at most once per streak. The first call flips false to true, or adds true if
    /// the key is missing. Later calls find true already set, so both attempts fail.
    /// </summary>
    internal static bool ShouldLogRestartBlocked<TProcess>(ConcurrentDictionary<TProcess, bool> restartBlockedLogged, TProcess process)
    {
        return restartBlockedLogged.TryUpdate(process, true, false) ||
               restartBlockedLogged.TryAdd(process, true);
    }

    /// <summary>
    /// Setting through the indexer adds the key if it is absent, so clearing also works after the
    /// dictionary was emptied.
    /// </summary>
    internal static void ClearRestartBlockedLog<TProcess>(ConcurrentDictionary<TProcess, bool> restartBlockedLogged, TProcess process)
    {
        restartBlockedLogged[process] = false;
    }

    /// <summary>
    /// A sliding one-hour window. Entries older than an hour are dropped from the front, then the
    /// remaining count must be below MaxRestartsPerHour. With the factory's 5, restarts at minutes
    /// 0, 10, 20, 30 and 40 block a sixth until the one at minute 0 is more than an hour old. Only
    /// RestartUnhealthyProcessAsync records entries.
    /// </summary>
    private bool CanRestartProcess(ChromeProcess process)
    {
        var restartHistory = _processRestartHistory[process];
        var oneHourAgo = DateTime.UtcNow.AddHours(-1);

        lock (restartHistory)
        {
            // Remove restart entries older than 1 hour
            while (restartHistory.Count > 0 && restartHistory.Peek() < oneHourAgo)
            {
                restartHistory.Dequeue();
            }

            // Check if under the limit
            return restartHistory.Count < _healthOptions.MaxRestartsPerHour;
        }
    }

    /// <summary>
    /// Takes the process out of rotation before restarting it: marks it suspended and claims every
    /// free slot so GetResponse cannot pick it. Requests already running on it are not waited for.
    /// On success, the slots and counter go back to three and the process is unsuspended. On
    /// failure it stays suspended with no free slots, and only a later successful automatic restart
    /// clears Suspended.
    /// </summary>
    private async Task RestartUnhealthyProcessAsync(ChromeProcess process)
    {
        if (process.ChromeProcessId < 0)
        {
            _logger.Warning("Starting restart of unhealthy Chrome process {ChromeProcessId}", process.ChromeProcessId);
        }
        else
        {
            _logger.Information("Starting restart of unhealthy Chrome process {ChromeProcessId}", process.ChromeProcessId);
        }

        var state = _processStates[process];
        try
        {
            // Mark process as suspended first so it won't be given out during restart
            state.Suspended = true;

            // Drain up to 3 available slots only (no waiting for active pages)
            var drained = 0;
            // WaitAsync(0) completes true while the count is above zero and false at zero, so this
            // loop takes every free slot without waiting. With one page in flight the count is 2,
            // so drained ends at 2.
            while (await state.SlotSemaphore.WaitAsync(0).ConfigureAwait(false))
            {
                drained++;
            }

            // Record drain against counter
            Interlocked.Add(ref state.AvailableSlots, -drained);
            // Keeps the counter at zero or above for readers such as IsRunning and GetHealthStats.
            if (state.AvailableSlots < 0)
            {
                Interlocked.Exchange(ref state.AvailableSlots, 0);
            }

            // Record restart time for rate limiting
            var restartHistory = _processRestartHistory[process];
            // Recorded before the restart attempt, so failed attempts also count against the
            // hourly limit.
            lock (restartHistory)
            {
                restartHistory.Enqueue(DateTime.UtcNow);
            }

            // First try to restart existing process
            process.RestartIfNeeded();

            // If restart failed, launch a completely new instance
            if (!process.IsRunning)
            {
                _logger.Warning("Process {ChromeProcessId} not running after RestartIfNeeded, attempting to launch new instance", process.ChromeProcessId);
                process.LaunchNewChromeInstance(); // headless by default
            }

            // Reset failure count and log suppression on successful restart
            if (process.IsRunning)
            {
                _processFailureCounts[process] = 0;
                ClearRestartBlockedLog(_restartBlockedLogged, process);

                // Restore slot semaphore to target capacity, but only as many releases as needed
                var target = MaxPagesPerProcess;
                // Releases only the shortfall, because releasing past the maximum of three throws
                // SemaphoreFullException. After a full drain CurrentCount is 0, so three permits
                // are released.
                var releaseDelta = target - state.SlotSemaphore.CurrentCount;
                if (releaseDelta > 0)
                {
                    state.SlotSemaphore.Release(releaseDelta);
                }

                // Re-sync atomic counter
                Volatile.Write(ref state.AvailableSlots, MaxPagesPerProcess);

                // Unsuspend process
                state.Suspended = false;

                _logger.Information("Successfully restarted Chrome process {ChromeProcessId} with {AvailableSlots} slots restored",
                    process.ChromeProcessId, MaxPagesPerProcess);
            }
            else
            {
                _logger.Debug("Failed to restart Chrome process {ChromeProcessId} - process remains unavailable", process.ChromeProcessId);
            }
        }
        catch (Exception ex)
        {
            // Returns the process to the same state a failed restart leaves, suspended with its
            // free slots claimed, so no request is routed to it.
            _logger.Error(ex, "Error during automatic restart of Chrome process {ChromeProcessId}", process.ChromeProcessId);

            // Ensure suspended set back to true if something failed
            state.Suspended = true;
            var drained = 0;
            while (await state.SlotSemaphore.WaitAsync(0).ConfigureAwait(false))
            {
                drained++;
            }

            Interlocked.Add(ref state.AvailableSlots, -drained);
            if (state.AvailableSlots < 0)
            {
                Interlocked.Exchange(ref state.AvailableSlots, 0);
            }
        }
    }

    #endregion

}

public static class ChromeProcessPoolFactory
{
    /// <summary>
    /// Builds a pool with fixed health settings and blocks the calling thread until InitializeAsync
    /// finishes. InitializeAsync does not rethrow launch failures, so the returned pool may contain
    /// processes that are not running.
    /// </summary>
    public static ChromeProcessPool Create(ILogger logger, int maxConcurrentThreadCount)
    {
        var healthOptions = new ChromeProcessHealthOptions
        {
            HealthCheckInterval = TimeSpan.FromSeconds(30), // Check every 30 seconds
            MaxConsecutiveFailures = 3, // Restart after 3 failures
            HealthCheckTimeout = TimeSpan.FromSeconds(5), // 5 second timeout for health checks
            EnableAutoRestart = true,
            MaxRestartsPerHour = 5
        };

        var chromeProcessPool = new ChromeProcessPool(ChromeProcessOptionsFactory.Create(logger), maxConcurrentThreadCount, healthOptions);
        chromeProcessPool.InitializeAsync().GetAwaiter().GetResult();

        logger.Information("ChromeProcessPool initialized successfully");
        return chromeProcessPool;
    }

}
