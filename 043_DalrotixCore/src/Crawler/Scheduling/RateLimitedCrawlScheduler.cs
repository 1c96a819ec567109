using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler.RateLimiting;
using Dalrotix.Core.Crawler.RateLimiting.Integration;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Threading.Tasks;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Owns the producer task, the worker tasks, the work channel and the optional token bucket. Pages
/// leave through the process callback or are handed back through the return callback. A few early
/// returns skip both.
/// </summary>
public sealed class RateLimitedCrawlScheduler : IDisposable
{
    private const int NoRateLimit = 0;
    const int
        DefaultBackpressureBufferMultiplier = 2, DefaultWorkerQueueMultiplier = 4,
        TargetMaxRefillPeriodsPerSecond = 50, LogEveryScheduledPageChecks = 10,
        MaxScheduledPageCheckBeforeStop = 150, DelayNoItemShortMs = 100, DelayNoItemLongMs = 1000,
        SlowWorkLogThresholdMs = 3000, DefaultTokenRequest = 1,
        // Ceiling for the wait between recovery-gate polls, for changes the
        // gate does not signal.
        AdmissionWaitCapMs = 1000,
        // How many gate refusals a parked candidate gets before we stop
        // re-checking eagerly and back off on the delay below.
        ParkedRedispatchBackoffAfter = 2;

    internal const string ProcessFailedTemplate = "Failed to process {Url} on worker {WorkerId}";
    internal const string ProcessFailedNoUrlTemplate = "Failed to process on worker {WorkerId}";

    private readonly Channel<DispatchItem> _workChannel;
    private readonly ChannelWriter<DispatchItem> _workWriter;
    private readonly ChannelReader<DispatchItem> _workReader;
    private readonly TokenBucketRateLimiter _rateLimiter;
    private readonly Task[] _workers;
    private readonly SemaphoreSlim _concurrencyLimit;
    private readonly Task _producer;
    private readonly CircuitBreaker _circuitBreaker;
    private readonly RateLimitedSchedulerMetrics _metrics;
    private readonly RepeatedEventLog _repeatedEvents;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly TaskCompletionSource<bool> _allOperationsCompleted = new();
    private readonly Serilog.ILogger _logger;
    private readonly Func<bool> _shouldStop;
    private readonly Func<PageToCrawl> _getPageToCrawl;
    private readonly Func<bool> _hasPagesToCrawl;
    private readonly Func<PageToCrawl, AdmissionLease, Task> _processPage;
    private readonly ICrawlAdmissionGate _admission;
    private readonly Action<PageToCrawl> _returnPage;

    private volatile bool _disposed;
    private int _activeOperations;
    private int _scheduledPageCheckCounter;

    /// <summary>
    /// A value of zero or less means "pick for me", for example 8 cores give 16 workers.
    /// </summary>
    public static int ResolveWorkerCount(int maxConcurrency) =>
        maxConcurrency > 0 ? maxConcurrency : Environment.ProcessorCount * 2;

    public RateLimitedCrawlScheduler(
        int? urlsPerSecond,
        int maxConcurrency,
        Serilog.ILogger logger,
        Func<bool> shouldStop,
        Func<bool> hasPagesToCrawl,
        Func<PageToCrawl> getPageToCrawl,
        Func<PageToCrawl, AdmissionLease, Task> processPage,
        ICrawlAdmissionGate admission = null,
        Action<PageToCrawl> returnPage = null,
        RepeatedEventLog repeatedEvents = null)
    {
        _logger = logger.ForContext(GetType());
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        _shouldStop = shouldStop;
        _getPageToCrawl = getPageToCrawl;
        _processPage = processPage;
        _hasPagesToCrawl = hasPagesToCrawl;
        // The recovery gate: every dispatched candidate is attributed to a
        // probe, as a retry of its own, a retry of another origin, or ordinary.
        // Null when the site has no host to recover (always, pre-gate).
        _admission = admission;
        // A non-ordinary candidate the gate refused must go back to the
        // journal as served again, otherwise it is lost for the site's life.
        _returnPage = returnPage;

        var workerCount = ResolveWorkerCount(maxConcurrency);
        // With a rate, the buffer holds two seconds of work, for example 10 URLs/sec gives 20
        // slots. Without one it is four slots per worker, for example 16 workers give 64. The Max
        // keeps the bounded channel capacity at 1 or more.
        var queueSize = urlsPerSecond.HasValue && urlsPerSecond > 0
            ? urlsPerSecond.Value * DefaultBackpressureBufferMultiplier
            : Math.Max(workerCount * DefaultWorkerQueueMultiplier, 1);
        var limitDescription = urlsPerSecond.HasValue ? $"{urlsPerSecond.Value} URLs/sec" : "no rate limit";
        _logger.Information("Started crawl scheduler: {WorkerCount} workers, {RateLimit}, buffer: {BufferSize}, recovery gate: {RecoveryGate}",
            workerCount, limitDescription, queueSize, admission != null);

        // Wait mode is what gives backpressure: a full channel suspends the producer instead of
        // dropping items. SingleWriter holds because only the producer loop writes. Many workers
        // read.
        var channelOptions = new BoundedChannelOptions(queueSize)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        };
        _workChannel = Channel.CreateBounded<DispatchItem>(channelOptions);
        _workWriter = _workChannel.Writer;
        _workReader = _workChannel.Reader;

        if (urlsPerSecond.HasValue && urlsPerSecond.Value > 0)
        {
            // The refill rate is capped at 50 periods per second so the limiter timer does not
            // fire more often than every 20ms. For example, 200 URLs/sec becomes 4 tokens every
            // 20ms, and 30 URLs/sec becomes 1 token about every 33ms.
            var maxRefillPerSecond = TargetMaxRefillPeriodsPerSecond;
            var refillPerSecond = Math.Min(urlsPerSecond.Value, maxRefillPerSecond);
            var tokensPerPeriod = urlsPerSecond.Value / refillPerSecond;
            if (tokensPerPeriod <= 0)
            {
                refillPerSecond = urlsPerSecond.Value;
                tokensPerPeriod = 1;
            }
            var replenishmentPeriod = TimeSpan.FromSeconds(1.0 / refillPerSecond);

            // TokenLimit equals the per-second rate, so an idle bucket allows a burst of up to one
            // second's worth of pages.
            _rateLimiter = new TokenBucketRateLimiter(new TokenBucketRateLimiterOptions
            {
                TokenLimit = urlsPerSecond.Value,
                TokensPerPeriod = tokensPerPeriod,
                ReplenishmentPeriod = replenishmentPeriod,
                AutoReplenishment = true,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = Math.Max(0, workerCount)
            });
            _logger.Information(
                "Rate limiter configured: {UrlsPerSec} urls/sec, {TokensPerPeriod} tokens every {Period}ms (limit {TokenLimit})",
                urlsPerSecond.Value,
                tokensPerPeriod,
                replenishmentPeriod.TotalMilliseconds,
                urlsPerSecond.Value);
        }
        else
        {
            _rateLimiter = null;
        }

        _concurrencyLimit = new SemaphoreSlim(workerCount, workerCount);
        _circuitBreaker = new CircuitBreaker(LogEveryScheduledPageChecks, TimeSpan.FromMinutes(1), logger);
        _metrics = new RateLimitedSchedulerMetrics(logger);
        _logger.Information("RateLimitedCrawlScheduler ThreadId {WorkerId}", Thread.CurrentThread.ManagedThreadId);

        _workers = new Task[workerCount];
        for (var i = 0; i < workerCount; i++)
        {
            // LongRunning gives each worker loop its own thread for its synchronous start. Unwrap
            // makes the stored task track the whole async loop rather than only its first
            // synchronous part.
            _workers[i] = Task.Factory.StartNew(
                WorkerLoop,
                _cancellation.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).Unwrap();
        }

        _producer = Task.Run(ProducerLoop, _cancellation.Token);
    }

    async Task ProducerLoop()
    {
        try
        {
            _logger.Information("RateLimitedCrawlScheduler Producer ThreadId {WorkerId}", Thread.CurrentThread.ManagedThreadId);

            // Both the cancellation token and the caller's stop predicate end production. Either
            // way, WaitForCompletionAsync completes the channel afterwards.
            while (!_cancellation.Token.IsCancellationRequested && !_shouldStop())
            {
                DispatchItem? item;

                if (_admission is null)
                {
                    // No host to recover: gate-free path. Every ordinary page,
                    // work channel only.
                    var page = _getPageToCrawl();
                    item = page is null ? null : new DispatchItem(page, RateLimitAttemptKind.Ordinary);
                }
                else
                {
                    var next = await NextAdmittedItemAsync().ConfigureAwait(false);
                    if (next.stop)
                    {
                        _logger.Warning("Recovery gate reached a terminal disposition; no more pages will be dispatched");
                        return;
                    }

                    if (next.retry)
                    {
                        // The gate changed its mind while we were waiting: a new
                        // probe finished, or a retry came due. Look again.
                        continue;
                    }

                    item = next.item;
                }

                if (item is null)
                {
                    if (_cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    // Pages still to crawl, a parked candidate, or outstanding
                    // gate work mean the crawl is not idle yet.
                    if (_hasPagesToCrawl() || !_parked.IsEmpty || (_admission?.HasOutstandingWork ?? false))
                    {
                        await Task.Delay(500, _cancellation.Token).ConfigureAwait(false);
                        continue;
                    }

                    // Only consecutive empty checks with nothing pending are counted. A queued
                    // page resets the counter to zero.
                    Interlocked.Increment(ref _scheduledPageCheckCounter);
                    var counter = Interlocked.CompareExchange(ref _scheduledPageCheckCounter, 0, 0);
                    if (counter % LogEveryScheduledPageChecks == 0 && counter <= MaxScheduledPageCheckBeforeStop)
                    {
                        var activeOps = Interlocked.CompareExchange(ref _activeOperations, 0, 0);
                        _logger.Warning("No more pages to crawl... waiting. Counter at {Counter}. Active Operations at {ActiveOperations}", counter, activeOps);
                    }

                    // About 150 idle checks of roughly 100ms each, around 15 seconds, must pass,
                    // and no operation may be running, before the producer gives up.
                    if (counter > MaxScheduledPageCheckBeforeStop &&
                        Interlocked.CompareExchange(ref _activeOperations, 0, 0) == 0)
                    {
                        _logger.Warning("No more pages to crawl, stopping scheduler. Counter at {Counter}", counter);
                        return;
                    }

                    await Task.Delay(DelayNoItemShortMs, _cancellation.Token).ConfigureAwait(false);
                    continue;
                }

                // Cancellation can arrive between fetching the page and writing it, so the page is
                // still unserved here.
                if (_cancellation.IsCancellationRequested)
                {
                    // A dispatched candidate is unserved: hand it back so the
                    // journal row is not lost.
                    _returnPage?.Invoke(item.Value.Page);
                    return;
                }

                Interlocked.Exchange(ref _scheduledPageCheckCounter, 0);
                // Backpressure: waits while the work queue is full.
                try
                {
                    await _workWriter.WriteAsync(item.Value, _cancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _returnPage?.Invoke(item.Value.Page);
                    throw;
                }
                _metrics.RecordPageQueued();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Producer loop failed");
        }
        finally
        {
            _logger.Information("Producer loop finished, waiting for active operations to complete");
        }
    }

    // Exactly one of the three results is meaningful: an admitted candidate,
    // "dispatch again", or "stop producing".
    private async Task<(DispatchItem? item, bool stop, bool retry)> NextAdmittedItemAsync()
    {
        for (; ; )
        {
            // Loops only as the switch allows. Every branch returns, so each call asks the gate
            // exactly once.
            var advice = _admission.NextDispatch();

            switch (advice.Action)
            {
                case RateLimitDispatchAction.Stop:
                    return (null, true, false);

                case RateLimitDispatchAction.Wait:
                    // Nothing can run right now: a probe is in flight, or the
                    // only pending attempts are being held back against a host
                    // that is currently down.
                    await WaitForAdmissionChangeAsync(advice.WaitFor).ConfigureAwait(false);
                    // A retry result makes the producer skip its idle handling and ask the gate
                    // again right away.
                    return (null, false, true);

                case RateLimitDispatchAction.AdmitRetry:
                case RateLimitDispatchAction.AdmitProbe:
                    var kind = advice.Action == RateLimitDispatchAction.AdmitProbe
                        ? RateLimitAttemptKind.Probe
                        : RateLimitAttemptKind.Retry;

                    if (advice.Candidate is null)
                    {
                        // An admit without a candidate, like a vanished one below, falls into the
                        // producer's empty-item path. It is then treated like an empty journal for
                        // that turn.
                        return (null, false, false);
                    }

                    var page = _admission.CreateRetryPage(advice.Candidate);
                    if (page is null)
                    {
                        // Vanished between dispatch and here: forget the held
                        // probe if that is what this was, and dispatch onward.
                        _admission.AbandonStaleRetry(advice.Candidate, kind);
                        return (null, false, false);
                    }

                    return (new DispatchItem(page, kind), false, false);

                default:
                    // Ordinary. A candidate withheld from the last worker pass
                    // goes out first, delayed when the gate refuses it over and
                    // over, so a candidate that stays withheld does not spin.
                    if (_parked.TryDequeue(out var parked))
                    {
                        // The first two refusals are re-dispatched at once. From the third on,
                        // each dispatch is delayed 100ms. This keeps a candidate the gate keeps
                        // refusing from cycling through the workers in a tight loop.
                        if (parked.Refusals >= ParkedRedispatchBackoffAfter)
                        {
                            try
                            {
                                await Task.Delay(DelayNoItemShortMs, _cancellation.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                _returnPage?.Invoke(parked.Page);
                                throw;
                            }
                        }

                        return (parked, false, false);
                    }

                    var ordinary = _getPageToCrawl();
                    return (ordinary is null ? null : new DispatchItem(ordinary, RateLimitAttemptKind.Ordinary), false, false);
            }
        }
    }

    // Withheld candidates are dispatched before new journal pages, in the order
    // they were withheld, each recording how often it has been refused.
    private readonly ConcurrentQueue<DispatchItem> _parked = new();

    // Every parked candidate not dispatched when the crawl stops is handed
    // back, so the site closes with the remaining work pending for the next run.
    void ReturnParkedPages()
    {
        while (_parked.TryDequeue(out var item))
        {
            _returnPage?.Invoke(item.Page);
        }
    }

    // Sleeps until the recovery gate reports a change, and no longer than the
    // given interval besides.
    async Task WaitForAdmissionChangeAsync(TimeSpan? waitFor)
    {
        // Examples: no hint or a non-positive hint waits up to 1000ms, a 5s hint is capped at
        // 1000ms, and a 30ms hint is raised to 100ms by the floor below.
        var wait = waitFor.HasValue && waitFor.Value > TimeSpan.Zero
            ? (int)Math.Min(waitFor.Value.TotalMilliseconds, AdmissionWaitCapMs)
            : AdmissionWaitCapMs;

        // Never spin on a zero or immediate wait.
        wait = Math.Max(DelayNoItemShortMs, wait);

        // Only the delay uses the linked source, so it can be cancelled without cancelling the
        // scheduler. The gate wait gets the scheduler token directly.
        using var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        var change = _admission.WaitForChangeAsync(_cancellation.Token);
        var delay = Task.Delay(wait, delayCancellation.Token);

        var completed = await Task.WhenAny(change, delay).ConfigureAwait(false);
        // Cancels the timer whether the gate or the delay won, so a pending delay does not outlive
        // the wait.
        delayCancellation.Cancel();

        // A fault in the gate wait is logged and swallowed. The producer then simply asks the gate
        // again.
        if (ReferenceEquals(completed, change) && change.IsFaulted)
        {
            _logger.Warning(change.Exception?.GetBaseException(), "Admission wait faulted");
        }
    }

    async Task WorkerLoop()
    {
        var workerId = Thread.CurrentThread.ManagedThreadId;
        _logger.Information("Worker {WorkerId} starting", workerId);

        try
        {
            await foreach (var item in _workReader.ReadAllAsync(_cancellation.Token).ConfigureAwait(false))
            {
                // ReadAllAsync can still yield an item already buffered after cancellation. Such
                // an item is handed back rather than processed.
                if (_cancellation.IsCancellationRequested)
                {
                    // Taken off the channel but not yet processed: hand it back
                    // so the journal row is not lost.
                    _returnPage?.Invoke(item.Page);
                    continue;
                }

                await ProcessPageWithRateLimit(item, workerId).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Worker {WorkerId} failed", workerId);
        }
    }

    async Task ProcessPageWithRateLimit(DispatchItem item, int workerId)
    {
        var page = item.Page;

        // After disposal a page is dropped here without being handed back. Dispose has already
        // returned the parked ones.
        if (_disposed)
        {
            return;
        }

        // Cancelled before processing: the page is handed back unserved.
        if (_cancellation.IsCancellationRequested)
        {
            _returnPage?.Invoke(page);
            return;
        }

        if (page is null)
        {
            _logger.Warning("Page is null, skipping {WorkerId}", workerId);
            return;
        }

        if (page.Uri is null)
        {
            _logger.Warning("Page.Uri is null, skipping {WorkerId}", workerId);
            return;
        }

        if (string.IsNullOrEmpty(page.Url))
        {
            _logger.Warning("Page.Url is null or empty, skipping {WorkerId}", workerId);
            return;
        }

        // Only a gate refusal leads to the refusal handling. Limiter refusals and cancellation
        // have already handed the page back inside.
        if (!await TryRunAdmittedAsync(page, item.Kind, workerId).ConfigureAwait(false))
        {
            await HandleRefusedByGateAsync(item, workerId).ConfigureAwait(false);
        }
    }

    // One admitted attempt: limiter, admission, then the work. False only when
    // the gate refused admission, so the caller can hand the candidate back
    // rather than lose it.
    async Task<bool> TryRunAdmittedAsync(PageToCrawl page, RateLimitAttemptKind kind, int workerId)
    {
        // The semaphore slot is taken before the token, so at most workerCount pages hold or wait
        // for tokens at once. The outer finally returns the slot on every path.
        await _concurrencyLimit.WaitAsync(_cancellation.Token).ConfigureAwait(false);
        var startedOperation = false;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        AdmissionLease lease = null;

        try
        {
            if (_rateLimiter is not null)
            {
                // The limiter lease is disposed at the end of this block. The token is consumed,
                // not held for the duration of the work.
                using var lease2 = await _rateLimiter.AcquireAsync(DefaultTokenRequest, _cancellation.Token).ConfigureAwait(false);

                if (!lease2.IsAcquired)
                {
                    // A lease the limiter refused never ran the work, never touched
                    // the host, and will be dispatched again, so it is released
                    // attempt-less: charging it here would let the journal abandon
                    // a candidate that was never tried.
                    _returnPage?.Invoke(page);
                    // Returns true because the page was already handed back, so the caller must
                    // not treat it as a gate refusal and park or return it a second time.
                    return true;
                }
            }

            if (_cancellation.IsCancellationRequested)
            {
                _returnPage?.Invoke(page);
                return true;
            }

            // On refusal no lease exists and no operation has started, so the finally blocks below
            // neither release a lease nor touch the active count.
            if (_admission is not null && !_admission.TryAdmit(page, kind, out lease))
            {
                return false;
            }

            // Counted only once admitted. The completion signal below depends on increments and
            // decrements pairing through startedOperation.
            Interlocked.Increment(ref _activeOperations);
            startedOperation = true;

            try
            {
                // With the breaker open the admitted page is skipped, not returned, and its lease
                // is still released below.
                if (!_circuitBreaker.CanExecute())
                {
                    _logger.Warning("Circuit breaker open, skipping {Url}", page.Uri.AbsoluteUri);
                    _metrics.RecordCircuitBreakerSkip();
                }
                else
                {
                    await _processPage(page, lease).ConfigureAwait(false);
                    _circuitBreaker.RecordSuccess();
                    _metrics.RecordSuccess(stopwatch.Elapsed);
                }
            }
            catch (Exception ex)
            {
                // Failures caused by stopping are not charged to the breaker or the metrics, so a
                // shutdown cannot open the circuit.
                if (!_cancellation.IsCancellationRequested && !_disposed)
                {
                    _circuitBreaker.RecordFailure();
                    _metrics.RecordFailure(stopwatch.Elapsed);

                    // Suppress repeated worker failure spam instead of logging
                    // one line per page throughout a site-wide outage.
                    if (string.IsNullOrEmpty(page?.Uri?.AbsoluteUri))
                    {
                        if (_repeatedEvents.ShouldLog(_logger, ProcessFailedNoUrlTemplate, ex))
                        {
                            _logger.Warning(ex, ProcessFailedNoUrlTemplate, workerId);
                        }
                    }
                    else if (_repeatedEvents.ShouldLog(_logger, ProcessFailedTemplate, ex))
                    {
                        _logger.Warning(ex, ProcessFailedTemplate, page.Uri.AbsoluteUri, workerId);
                    }
                }
            }
            finally
            {
                if (lease is not null)
                {
                    // The lease is released on success, failure and breaker skip alike. The flag
                    // tells the gate whether the attempt was cut short by cancellation.
                    _admission.Release(lease, _cancellation.IsCancellationRequested);
                }
            }

            return true;
        }
        finally
        {
            stopwatch.Stop();

            // After Dispose the semaphore may be disposed, so releasing it would throw.
            if (!_disposed)
            {
                _concurrencyLimit.Release();
            }

            // Every started operation is decremented, also after a stop. It signals only when the
            // last operation ends after the channel has drained and completed.
            if (startedOperation &&
                Interlocked.Decrement(ref _activeOperations) == 0 &&
                _workReader.Completion.IsCompleted)
            {
                _allOperationsCompleted.TrySetResult(true);
            }
        }
    }

    // The gate refused admission. A retry or probe goes back to the journal,
    // served again, untouched: dropping it would strand the journal row
    // forever; looping here would spin. An ordinary candidate is parked for
    // the next pass, unless the journal already owns its retry.
    async Task HandleRefusedByGateAsync(DispatchItem item, int workerId)
    {
        // With no gate, or while stopping, the page is simply handed back and never parked.
        if (_admission is null || _cancellation.IsCancellationRequested || _disposed)
        {
            _returnPage?.Invoke(item.Page);
            return;
        }

        if (item.Kind != RateLimitAttemptKind.Ordinary)
        {
            _logger.Information("{AttemptKind} refused by the recovery gate; handed back to the journal on worker {WorkerId}",
                item.Kind, workerId);
            _returnPage?.Invoke(item.Page);
            return;
        }

        // A page whose retry the journal already owns is released rather than
        // parked; the journal dispatches that retry itself.
        if (_admission.OwnsRetry(item.Page))
        {
            _logger.Information("Ordinary page is journal-owned; released on worker {WorkerId} (its retry is dispatched from the journal)",
                workerId);
            _returnPage?.Invoke(item.Page);
            return;
        }

        // The record copy carries the refusal count forward so the producer's backoff can see it.
        _parked.Enqueue(item with { Refusals = item.Refusals + 1 });
    }

    public async Task WaitForCompletionAsync()
    {
        try
        {
            // The order matters: once the producer finishes, no more writes can happen. Completing
            // the writer then lets every worker's ReadAllAsync end after the buffered items, and
            // only then are the workers awaited.
            await _producer.ConfigureAwait(false);
            _workWriter.Complete();
            await Task.WhenAll(_workers).ConfigureAwait(false);

            // The producer may stop while candidates are still parked. They
            // never reached a worker, so they go back to the journal as served
            // again instead of staying outstanding forever.
            ReturnParkedPages();

            var activeOps = Interlocked.CompareExchange(ref _activeOperations, 0, 0);
            if (activeOps > 0)
            {
                _logger.Information("Waiting for {ActiveOperations} active operations to complete", activeOps);
                // Completed by the last finishing operation in TryRunAdmittedAsync.
                await _allOperationsCompleted.Task.ConfigureAwait(false);
            }

            _logger.Information("Rate-limited crawler completed. Final metrics: {@Metrics}", _metrics.GetSummary());
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error during completion wait");
        }
    }

    public void Stop()
    {
        if (_disposed)
        {
            return;
        }

        _logger.Information("Stopping rate-limited crawler...");
        // Only signals cancellation. Pages are returned by the loops as they notice it, and parked
        // pages are returned in WaitForCompletionAsync or Dispose.
        _cancellation.Cancel();
    }

    public RateLimitedSchedulerMetrics GetMetrics() => _metrics;

    /// <summary>One attempt handed to the workers, together with what the
    /// recovery gate decided about it.</summary>
    readonly record struct DispatchItem(
        PageToCrawl Page,
        RateLimitAttemptKind Kind,
        int Refusals = 0);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Cancel first so the workers stop taking new items, then return parked pages, then
        // dispose resources. The flag is set last, so the Stop call above is not skipped.
        Stop();
        // Cancellation stops the workers, so any candidate held apart from
        // the channel must be given back explicitly.
        ReturnParkedPages();
        _rateLimiter?.Dispose();
        _concurrencyLimit?.Dispose();
        _cancellation?.Dispose();
        _disposed = true;
    }
}
