using System.Collections.Concurrent;
using System.Net.Http;
using Serilog;
using Dalrotix.Core.Crawler.RateLimiting.Persistence;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Crawler.RateLimiting.Integration;

/// <summary>
/// The per-request admission adapter for one crawl stage. Its entry point, <see cref="TryAdmit"/>,
/// asks the audit's coordinator for a lease; an initial attempt then only starts its scope, while a
/// retry or probe must first mark its existing journal record as dispatched. Outcomes are classified
/// through <see cref="Observe"/> and applied to both the coordinator and the journal.
/// </summary>
/// <remarks>
/// <para>
/// The stage name is supplied by the caller and is part of every retry key this instance builds.
/// </para>
/// <para>
/// Journal reads and writes block synchronously on the caller's thread.
/// </para>
/// </remarks>
public sealed class RateLimitAttemptObserver : ICrawlAdmissionGate
{
    /// <summary>The response header carrying the server's requested retry delay.</summary>
    private const string RetryAfterHeader = "Retry-After";

    /// <summary>Waiting reason for a retry/probe held after an internal HTTP 429.</summary>
    private const string WaitingAfterRateLimit = "HTTP 429 — waiting to retry";

    /// <summary>Waiting reason for a retry held after a transport failure.</summary>
    private const string WaitingAfterTransportFailure = "No response — waiting to retry";

    private readonly RateLimitRecoveryHost _host;
    private readonly string _stage;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<Guid, RateLimitAttemptScope> _scopes = new();

    /// <summary>The live attempt-state callback.</summary>
    public Action<RateLimitAttemptStateChanged>? AttemptStateChanged { get; set; }

    /// <summary>Builds the expected retry-page for a pending/probe candidate. Null refuses to attempt.</summary>
    public Func<RateLimitRetryDescriptor, PageToCrawl?>? RetryPageFactory { get; set; }

    public RateLimitAttemptObserver(
        RateLimitRecoveryHost host,
        string stage,
        ILogger logger,
        TimeProvider? timeProvider = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _stage = !string.IsNullOrEmpty(stage) ? stage : throw new ArgumentException("Stage is required", nameof(stage));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
        _time = timeProvider ?? TimeProvider.System;
    }

    public bool HasOutstandingWork => _host.Coordinator.HasOutstandingWork;

    /// <summary>Builds the stable key for a signed URL hash at this stage.</summary>
    public RateLimitRetryKey KeyFor(long uriHash) => new(uriHash, _stage);

    /// <summary>Builds a candidate from a page about to be admitted, preferring an absolute URL.</summary>
    public RateLimitAttemptCandidate CandidateFor(PageToCrawl page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var key = KeyFor(page.UriHash);
        var url = page.Uri?.AbsoluteUri ?? page.Url ?? string.Empty;
        return new RateLimitAttemptCandidate(key, url, page.IsInternal);
    }

    public RateLimitDispatchAdvice NextDispatch() => _host.Coordinator.NextDispatch();

    public Task WaitForChangeAsync(CancellationToken cancellationToken) =>
        _host.Coordinator.WaitForChangeAsync(cancellationToken);

    public ValueTask<bool> WaitUntilEligibleAsync(RateLimitAttemptKind kind, CancellationToken cancellationToken) =>
        _host.Coordinator.WaitUntilEligibleAsync(kind, cancellationToken);

    /// <summary>True when this exact request is a live retry debt owned by this audit/stage.</summary>
    public bool OwnsRetry(PageToCrawl page)
    {
        ArgumentNullException.ThrowIfNull(page);
        return _host.Coordinator.IsRetryDebt(KeyFor(page.UriHash));
    }

    /// <summary>
    /// The single admission entry point. First asks the coordinator for an eligible lease; an admitted
    /// initial attempt only starts its scope, while a retry/probe must mark its existing journal record as
    /// dispatched. False means the caller holds its queue entry for a later pass.
    /// </summary>
    public bool TryAdmit(PageToCrawl page, RateLimitAttemptKind kind, out AdmissionLease? lease)
    {
        ArgumentNullException.ThrowIfNull(page);
        lease = null;

        if (_host.IsFaulted)
        {
            return false;
        }

        if (!_host.Coordinator.TryAdmit(CandidateFor(page), kind, out lease))
        {
            return false;
        }

        // Initial attempts have no journal row yet; one is written only when an outcome is
        // classified as retryable.
        if (kind == RateLimitAttemptKind.Ordinary)
        {
            BeginScope(lease);
            return true;
        }

        // Retry/probe: the row must already exist (pending/probeable). A stale in-process debt whose
        // journal row is gone must not leak as an attempt — drop it quietly.
        bool reserved;
        try
        {
            // The lease is already held by the coordinator here, so every exit path below must
            // either release it, drop it as stale, or hand it to a scope.
            reserved = _host.Journal.TryMarkDispatchedAsync(
                    lease.Key,
                    lease.AttemptId,
                    lease.AttemptNumber,
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (RateLimitJournalException ex)
        {
            _host.Fault("MarkDispatched", ex);
            // A journal failure faults the host and hands the lease back, so the coordinator does
            // not count an attempt that was never dispatched.
            _host.Coordinator.Release(lease);
            lease = null;
            return false;
        }

        if (!reserved)
        {
            _logger.Warning(
                "Journal has no pending record for a {AttemptKind}; dropping stale in-process retry debt. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} Generation={Generation} Attempt={AttemptNumber}",
                kind,
                _host.AuditId,
                _stage,
                lease.Generation,
                lease.AttemptNumber);
            // Reporting an abandoned outcome removes the in-process debt; releasing it instead
            // would let the same stale debt be admitted again on the next pass.
            DropStaleDebt(lease);
            lease = null;
            return false;
        }

        // Published before the scope starts, so the display shows Retrying before any outcome for
        // this attempt can be observed and published.
        Publish(lease.Key, lease.Uri, RateLimitAttemptWorkState.Retrying, lease.AttemptNumber, kind, 429, page.CrawlDepth, page.Source);
        _logger.Information(
            "{AttemptKind} admitted. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} Generation={Generation} Attempt={AttemptNumber}",
            kind,
            _host.AuditId,
            _stage,
            lease.Generation,
            lease.AttemptNumber);
        BeginScope(lease);
        return true;
    }

    /// <summary>Registers the resolution scope for an admitted live attempt.</summary>
    private void BeginScope(AdmissionLease lease)
    {
        _scopes[lease.AttemptId] = RateLimitRecoveryHost.BeginAttempt(lease);
    }

    /// <summary>
    /// Releases a lease with no classified outcome (parse/store/cancel/fault). Any scope that observed
    /// the request but never promised a result or retry must not leave its stage backup active; a staged
    /// result that cannot queue resolves its backup instead.
    /// </summary>
    public void Release(AdmissionLease lease, bool cancelled)
    {
        ArgumentNullException.ThrowIfNull(lease);

        // The scope is settled before the coordinator release so no-result or staged-result
        // handling runs while the lease is still counted.
        SettleScope(lease, cancelled);

        // Initial attempts: no journal write to undo. Releasing is enough.
        // Retry/probe with no outcome: return the record to pending so it stays serviceable.
        if (lease.Kind == RateLimitAttemptKind.Ordinary || _host.IsFaulted)
        {
            _host.Coordinator.Release(lease);
            return;
        }

        try
        {
            var reopened = _host.Journal.TryMarkPendingAsync(lease.Key, lease.AttemptId, CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            if (reopened)
            {
                _logger.Information(
                    "{AttemptKind} released without an outcome; journal row returned to Pending. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} Generation={Generation} Attempt={AttemptNumber}",
                    lease.Kind,
                    _host.AuditId,
                    _stage,
                    lease.Generation,
                    lease.AttemptNumber);
            }
        }
        catch (RateLimitJournalException ex)
        {
            _host.Fault("MarkPending", ex);
        }
        finally
        {
            // The coordinator release runs even when reopening the row fails, so a journal fault
            // never strands a lease.
            _host.Coordinator.Release(lease);
        }
    }

    /// <inheritdoc cref="Release(AdmissionLease, bool)"/>
    public void Release(AdmissionLease lease) => Release(lease, cancelled: false);

    private void SettleScope(AdmissionLease lease, bool cancelled)
    {
        // A missing scope means settlement already happened or no scope was begun, so a second
        // Release is harmless.
        if (!_scopes.TryRemove(lease.AttemptId, out var scope))
        {
            return;
        }

        RateLimitRecoveryHost.EndAttempt(scope);

        // TrySettle is a one-shot claim; a concurrent or repeated release gets false and does
        // nothing further.
        if (!scope.TrySettle())
        {
            return;
        }

        // A result staged for commit but never queued would leave its journal row open; the host
        // is told so it can close it.
        if (scope.ShouldResolveStagedResult(cancelled))
        {
            _logger.Warning(
                "{AttemptKind} staged a result that was never queued for insert; closing the record. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} Attempt={AttemptNumber}",
                lease.Kind,
                _host.AuditId,
                _stage,
                lease.AttemptNumber);
            _host.OnAnalyzerDropped(lease.Key);
        }

        if (!scope.ShouldAcknowledgeNoResult(cancelled))
        {
            return;
        }

        _logger.Debug(
            "{AttemptKind} ended with no result and no retry intent; its queue backup row is acknowledged. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} Attempt={AttemptNumber}",
            lease.Kind,
            _host.AuditId,
            _stage,
            lease.AttemptNumber);
        _host.OnPageCompletedWithoutResult(lease.Key.UriHash);
    }

    /// <summary>Creates a retry/probe page from the journal via the injected factory, or null.</summary>
    public PageToCrawl? CreateRetryPage(RateLimitAttemptCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        RateLimitRetryDescriptor? descriptor;
        try
        {
            descriptor = _host.Journal.GetAsync(candidate.Key, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (RateLimitJournalException ex)
        {
            _host.Fault("GetRetryDescriptor", ex);
            return null;
        }

        // Resolved rows and missing rows both yield null, which the caller treats as a refusal to
        // build a retry page.
        if (descriptor is null || descriptor.State == RateLimitRetryState.Resolved)
        {
            return null;
        }

        var factory = RetryPageFactory;
        return factory?.Invoke(descriptor);
    }

    /// <summary>
    /// Drops a stale retry debt whose journal record is missing or unserviceable: the coordinator admits
    /// it and the debt is then reported as abandoned.
    /// </summary>
    public void AbandonStaleRetry(RateLimitAttemptCandidate candidate, RateLimitAttemptKind kind)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        // The debt must be admitted first so the abandoned outcome is reported against a real
        // lease the coordinator recognises.
        if (!_host.Coordinator.TryAdmit(candidate, kind, out var lease))
        {
            return;
        }

        _logger.Warning(
            "Retry debt without a journal record dropped. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} AttemptKind={AttemptKind}",
            _host.AuditId,
            _stage,
            kind);
        DropStaleDebt(lease);
    }

    /// <summary>
    /// Classifies one outcome and applies it to both the coordinator and the journal. A retryable outcome
    /// is persisted before the call returns; the process-normally outcomes leave the request to the normal
    /// pipeline.
    /// </summary>
    public RateLimitAttemptResolution Observe(AdmissionLease lease, PageToCrawl page, CrawledPage crawledPage)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(page);

        // Marking the scope observed first lets a later outcome-less Release tell an attempt that
        // got a response from one that never did.
        if (_scopes.TryGetValue(lease.AttemptId, out var scope))
        {
            scope.MarkObserved();
        }

        var outcome = BuildOutcome(crawledPage);
        // The coordinator decides the disposition; the journal write below follows that decision
        // and never runs ahead of it.
        var report = _host.Coordinator.ReportOutcome(lease, outcome);
        // Null for transport failures, cancellation and abandonment, since those outcomes carry no
        // HTTP status.
        var statusCode = outcome.Kind == RateLimitAttemptOutcomeKind.Http ? outcome.StatusCode : (int?)null;

        switch (report.Disposition)
        {
            case RateLimitOutcomeDisposition.PendingRetry:
                // A retryable outcome is persisted so a crash after the classification leaves a
                // recoverable row rather than work that was never written down.
                PersistPending(
                    lease,
                    page,
                    report,
                    $"HTTP {outcome.StatusCode}",
                    WaitingAfterRateLimit,
                    statusCode);
                LogAttempt("interim internal HTTP 429; retry intent persisted", lease, report, statusCode);
                return RateLimitAttemptResolution.PendingRetry;
            // The status recorded for display is 429 because a retry/probe only exists after an
            // earlier 429.
            case RateLimitOutcomeDisposition.TransportFailurePending:
                PersistPending(
                    lease,
                    page,
                    report,
                    "transport: " + TransportSummary(crawledPage),
                    WaitingAfterTransportFailure,
                    429);
                LogAttempt("retry/probe had no usable HTTP response; kept pending", lease, report, statusCode);
                return RateLimitAttemptResolution.PendingRetry;
            case RateLimitOutcomeDisposition.Cancelled:
                // The caller owns the queue's failed-page handling for the initial attempt; retry/probe
                // cancellation returns the record to pending so it can be serviced later.
                if (lease.Kind != RateLimitAttemptKind.Ordinary)
                {
                    PersistPending(lease, page, report, "cancelled", WaitingAfterTransportFailure, 429);
                    LogAttempt("retry/probe cancelled; kept pending", lease, report, statusCode);
                    return RateLimitAttemptResolution.PendingRetry;
                }

                return RateLimitAttemptResolution.ProcessNormally;
            case RateLimitOutcomeDisposition.ProcessNormally:
                // Non-429 result stays normal. A retry/probe must also close its journal record; the final
                // HTTP status still drives analyzer processing/persistence.
                if (lease.Kind != RateLimitAttemptKind.Ordinary)
                {
                    StageResult(lease, $"HTTP {outcome.StatusCode}");
                    LogAttempt("retry/probe resolved with a non-429 response; result staged for commit", lease, report, statusCode);
                }

                return RateLimitAttemptResolution.ProcessNormally;
            case RateLimitOutcomeDisposition.AcceptAsCapTerminal:
                // The response is the final record: the final HTTP 429 goes through normal processing and
                // no new retry is reserved.
                StageResult(lease, "HTTP 429 (Not retried — rate limit attempt cap reached)");
                // Math.Max guards against a report count lower than the lease's own attempt
                // number, so the stored count is never below the attempt that hit the cap.
                _host.OnCapTerminalStaged(lease.Key, Math.Max(report.AttemptCount, lease.AttemptNumber), report.Internal429Count);
                Publish(
                    lease.Key,
                    lease.Uri,
                    RateLimitAttemptWorkState.CapTerminal,
                    lease.AttemptNumber,
                    lease.Kind,
                    429,
                    page.CrawlDepth,
                    page.Source,
                    "Not retried — rate limit attempt cap reached");
                LogAttempt("HTTP 429 accepted as URI-terminal under the per-URL attempt cap", lease, report, statusCode);
                return RateLimitAttemptResolution.ProcessNormally;
            case RateLimitOutcomeDisposition.Ignored:
                // Duplicate or stale observation: the coordinator already ignored it, and the journal
                // write is skipped for the same reason.
                _logger.Warning(
                    "Duplicate or stale outcome ignored. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} AttemptKind={AttemptKind} Generation={Generation} Attempt={AttemptNumber}",
                    _host.AuditId,
                    _stage,
                    lease.Kind,
                    lease.Generation,
                    lease.AttemptNumber);
                // Returning ProcessNormally for an ignored outcome leaves the page to the normal
                // pipeline without any journal change.
                return RateLimitAttemptResolution.ProcessNormally;
            default:
                return RateLimitAttemptResolution.ProcessNormally;
        }
    }

    /// <summary>
    /// Republishes every unresolved journal record as not retried. Returns the published count.
    /// </summary>
    public int PublishNotRetried()
    {
        var published = 0;
        try
        {
            // Both republish methods read unresolved rows in batches of 1000 and stop at the first
            // journal fault, so the returned count may be partial.
            foreach (var descriptor in _host.Journal.EnumerateUnresolved(1000))
            {
                Publish(
                    descriptor.Key,
                    descriptor.Uri,
                    RateLimitAttemptWorkState.NotRetried,
                    descriptor.AttemptCount,
                    RateLimitAttemptKind.Ordinary,
                    descriptor.Internal429Count > 0 ? 429 : null,
                    descriptor.Depth,
                    ParseSource(descriptor.Source),
                    "Not retried — audit finished");
                published++;
            }
        }
        catch (RateLimitJournalException ex)
        {
            _host.Fault("EnumerateUnresolved", ex);
        }

        return published;
    }

    /// <summary>Republishes persisted unresolved rows from the journal as WAITING.</summary>
    public int PublishWaitingFromJournal()
    {
        var published = 0;
        try
        {
            foreach (var descriptor in _host.Journal.EnumerateUnresolved(1000))
            {
                // Published as WAITING with the journal's absolute NotBeforeUtc; the coordinator is not
                // armed from restored rows here. The user sees when the request becomes serviceable again.
                var waitingReason = descriptor.TransportFailureCount > 0 &&
                                    (descriptor.LastResponseSummary?.StartsWith("transport", StringComparison.Ordinal) ?? false)
                    ? WaitingAfterTransportFailure
                    : WaitingAfterRateLimit;

                Publish(
                    descriptor.Key,
                    descriptor.Uri,
                    RateLimitAttemptWorkState.Waiting,
                    descriptor.AttemptCount,
                    RateLimitAttemptKind.Ordinary,
                    descriptor.Internal429Count > 0 ? 429 : null,
                    descriptor.Depth,
                    ParseSource(descriptor.Source),
                    waitingReason,
                    descriptor.NotBeforeUtc);
                published++;
            }
        }
        catch (RateLimitJournalException ex)
        {
            _host.Fault("EnumerateUnresolved", ex);
        }

        return published;
    }

    /// <summary>Parses a persisted crawl-source string back to its enum value (Unknown when unparseable).</summary>
    private static UriSource ParseSource(string? source) =>
        Enum.TryParse<UriSource>(source, ignoreCase: true, out var parsed) ? parsed : UriSource.Unknown;

    /// <summary>
    /// Builds the outcome from the crawled page's response wrapper and the caller's receipt time. A missing
    /// response is a transport failure; an HTTP 429 carries its raw Retry-After values.
    /// </summary>
    internal static RateLimitAttemptOutcome BuildOutcome(CrawledPage? crawledPage, DateTimeOffset receiptUtc)
    {
        var response = crawledPage?.HttpWebResponse;
        if (response is null)
        {
            return RateLimitAttemptOutcome.TransportFailure();
        }

        var statusCode = (int)response.StatusCode;
        return RateLimitAttemptOutcome.Http(
            statusCode,
            receiptUtc,
            statusCode == (int)System.Net.HttpStatusCode.TooManyRequests
                ? RetryAfterValues(response.Headers, response)
                : null);
    }

    private RateLimitAttemptOutcome BuildOutcome(CrawledPage? crawledPage) =>
        BuildOutcome(crawledPage, _time.GetUtcNow());

    /// <summary>
    /// Captures the response's Retry-After header value(s) as raw strings, or null when absent or
    /// unreadable. A present-but-unparseable value is still returned (a non-null list), so the
    /// conservative policy applies.
    /// </summary>
    private static IReadOnlyList<string>? RetryAfterValues(System.Collections.Specialized.NameValueCollection? headers, IHttpWebResponseWrapper response)
    {
        // The header collection is tried first; the wrapper's single-header read is the fallback
        // when the collection has no value.
        var values = headers?.GetValues(RetryAfterHeader);
        if (values is { Length: > 0 })
        {
            return values;
        }

        string? single = null;
        try
        {
            single = response.GetResponseHeader(RetryAfterHeader);
        }
        catch (Exception)
        {
            // Reading the header may throw; an absent header is a normal state.
        }

        // An empty header string counts as absent, returning null rather than a list with an empty
        // entry.
        return string.IsNullOrEmpty(single) ? null : [single];
    }

    /// <summary>Short, stable operational detail for a transport failure (never a full stack in the UI).</summary>
    private static string TransportSummary(CrawledPage? crawledPage)
    {
        // The base exception's type name is used, so wrapped failures report their innermost cause
        // without the message or stack.
        var exception = crawledPage?.Exception?.GetBaseException() ?? crawledPage?.WebException;
        return exception is null ? "no response" : exception.GetType().Name;
    }

    private void PersistPending(
        AdmissionLease lease,
        PageToCrawl page,
        RateLimitOutcomeReport report,
        string lastResponseSummary,
        string waitingReason,
        int? previousHttpStatus)
    {
        // The scope is marked before the journal write, so even a failed upsert stops the
        // no-result acknowledgement from running.
        if (_scopes.TryGetValue(lease.AttemptId, out var scope))
        {
            // The retry intent is durable from this write on.
            scope.MarkRetryPersisted();
        }

        var descriptor = RateLimitRetryPageMapper.ToDescriptor(page, lease, report, lastResponseSummary);

        try
        {
            var persisted = _host.Journal.UpsertPendingAsync(descriptor, CancellationToken.None).GetAwaiter().GetResult();

            if (!persisted)
            {
                _logger.Warning(
                    "Journal refused a pending upsert (record already resolved). WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} Attempt={AttemptNumber}",
                    _host.AuditId,
                    _stage,
                    lease.AttemptNumber);
            }
        }
        catch (RateLimitJournalException ex)
        {
            // Persistence failure faults rather than guesses; the waiting state is still published so
            // the user sees an explained pause rather than a silent stall.
            _host.Fault("UpsertPending", ex);
        }

        // Waiting is published even after a fault or a refused upsert, with the coordinator's
        // NotBeforeUtc as the deadline.
        Publish(
            lease.Key,
            lease.Uri,
            RateLimitAttemptWorkState.Waiting,
            lease.AttemptNumber,
            lease.Kind,
            previousHttpStatus,
            page.CrawlDepth,
            page.Source,
            waitingReason,
            report.NotBeforeUtc);
    }

    /// <summary>Marks the attempt's result as staged and moves its journal record to result-pending-commit.</summary>
    private void StageResult(AdmissionLease lease, string summary)
    {
        // Marked before the journal write so a failed write still leaves the scope responsible for
        // resolving its staged result.
        if (_scopes.TryGetValue(lease.AttemptId, out var scope))
        {
            scope.MarkResultStaged();
        }

        try
        {
            _host.Journal.TryMarkResultPendingCommitAsync(
                    lease.Key,
                    lease.AttemptId,
                    summary,
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (RateLimitJournalException ex)
        {
            _host.Fault("MarkResultPendingCommit", ex);
        }
    }

    /// <summary>Reports an abandoned outcome so the coordinator drops a stale retry debt.</summary>
    private void DropStaleDebt(AdmissionLease lease)
    {
        _host.Coordinator.ReportOutcome(lease, RateLimitAttemptOutcome.Abandoned());
    }

    private void Publish(
        RateLimitRetryKey key,
        string url,
        RateLimitAttemptWorkState state,
        int attemptNumber,
        RateLimitAttemptKind kind,
        int? previousHttpStatus,
        int crawlDepth,
        UriSource source,
        string? reason = null,
        DateTimeOffset? deadlineUtc = null)
    {
        // The delegate is copied to a local once, so a concurrent unsubscribe cannot null it
        // between the check and the call.
        var subscriber = AttemptStateChanged;
        if (subscriber is null)
        {
            return;
        }

        try
        {
            subscriber(new RateLimitAttemptStateChanged(
                key,
                url,
                state,
                attemptNumber,
                _host.NextRowRevision(),
                kind,
                reason,
                deadlineUtc,
                previousHttpStatus,
                crawlDepth,
                source));
        }
        catch (Exception ex)
        {
            // A faulty UI subscriber must never fail the crawl hot path.
            if (_host.RepeatedEvents.ShouldLog(_logger, SubscriberFailedTemplate, ex))
            {
                _logger.Warning(ex, SubscriberFailedTemplate, _host.AuditId, _stage);
            }
        }
    }

    internal const string SubscriberFailedTemplate =
        "Attempt-state subscriber threw. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage}";

    private void LogAttempt(
        string what,
        AdmissionLease lease,
        RateLimitOutcomeReport report,
        int? statusCode)
    {
        _logger.Information(
            "{What}. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage} AttemptKind={AttemptKind} Generation={Generation} Attempt={AttemptNumber} StatusCode={StatusCode} Internal429Count={Internal429Count} TransportFailures={TransportFailures} NotBeforeUtc={NotBeforeUtc} State={State}",
            what,
            _host.AuditId,
            _stage,
            lease.Kind,
            lease.Generation,
            lease.AttemptNumber,
            statusCode,
            report.Internal429Count,
            report.TransportFailureCount,
            report.NotBeforeUtc,
            _host.Coordinator.State);
    }
}

/// <summary>Small lifetime record for one admitted attempt's result-stage settlement.</summary>
internal sealed class RateLimitAttemptScope(AdmissionLease lease)
{
    private int _resultQueued;
    private int _resultStaged;
    private int _resultWithheld;
    private int _retryPersisted;
    private int _observed;
    private int _settled;

    public AdmissionLease Lease { get; } = lease ?? throw new ArgumentNullException(nameof(lease));

    public bool ResultQueued => Volatile.Read(ref _resultQueued) == 1;

    public bool ResultStaged => Volatile.Read(ref _resultStaged) == 1;

    public bool ResultWithheld => Volatile.Read(ref _resultWithheld) == 1;

    public bool RetryPersisted => Volatile.Read(ref _retryPersisted) == 1;

    public bool Observed => Volatile.Read(ref _observed) == 1;

    /// <summary>Records that the attempt's result was queued for insert.</summary>
    public void MarkResultQueued() => Volatile.Write(ref _resultQueued, 1);

    /// <summary>Marks an observed result as staged for commit even if its queue insert later faults.</summary>
    public void MarkResultStaged() => Volatile.Write(ref _resultStaged, 1);

    /// <summary>Withholds result settlement because the caller will retry the delivery cycle.</summary>
    public void MarkResultWithheld() => Volatile.Write(ref _resultWithheld, 1);

    /// <summary>Records that a pending retry was persisted for this attempt.</summary>
    public void MarkRetryPersisted() => Volatile.Write(ref _retryPersisted, 1);

    /// <summary>Records that an outcome was observed for this attempt.</summary>
    public void MarkObserved() => Volatile.Write(ref _observed, 1);

    /// <summary>
    /// Claims settlement once; only the first caller gets true.
    /// </summary>
    public bool TrySettle() => Interlocked.Exchange(ref _settled, 1) == 0;

    /// <summary>True when successful no-result settlement may acknowledge the stage-queue backup.</summary>
    public bool ShouldAcknowledgeNoResult(bool cancelled) =>
        Observed && !cancelled && !ResultWithheld && !ResultQueued && !RetryPersisted;

    /// <summary>True when the settling scope owns resolving an un-queued staged result.</summary>
    public bool ShouldResolveStagedResult(bool cancelled) =>
        ResultStaged && !cancelled && !ResultWithheld && !ResultQueued;
}

/// <summary>
/// A request to change the rate-limit recovery lifecycle, with its reason, message, request time and an
/// optional recovery snapshot.
/// </summary>
public sealed record RateLimitLifecycleRequest(
    RateLimitLifecycleAction Action,
    string ReasonCode,
    string Message,
    DateTimeOffset RequestedUtc,
    RateLimitRecoverySnapshot? Snapshot = null)
{
    public const string JournalFaultReasonCode = "JournalFault";
}
