using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.RateLimiting.Persistence;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.WebsiteAuditor.RateLimiting;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Crawler.RateLimiting.Integration
{
	/// <summary>
	/// The audit-lifetime owner of the recovery coordinator.
	/// Created once before the first crawl phase and Disposed in a finally after the last, so a
	/// phase boundary never leaves the coordinator running against newly analysed URL IDs — and a
	/// later phase of an already-paused audit cannot restart the state machine. It mints the
	/// writer's monotonic <c>RowRevision</c>, restores the checkpoint and reconciles it
	/// against the durable journal on start and on restart, subscribes scheduler requests and
	/// transition / terminal events, and relays owner signals back onto the crawl context loop.
	/// The analyser result sinks stage <see cref="MarkResultQueued"/> /
	/// <see cref="MarkResultWithheld"/> on the ambient attempt scope (resolved through
	/// <see cref="CrawlContext"/>); the scope is matched by lease, so a stale or timed-out
	/// pipeline task can never acknowledge a later owner's result.
	/// </summary>
	/// <remarks>
	/// <para><b>Journal failure contract.</b> Every journal call site
	/// catches <see cref="RateLimitJournalException"/> and faults the host: admission closes,
	/// retained requests drain, accepted work is cancelled and journalled <c>Pending</c>, and the
	/// audit pauses with status message <c>JournalFault</c> through the crawl-loop seam. The host
	/// never calls <c>Paused</c> after disposal (<see cref="Dispose"/> unsubscribes first).</para>
	/// <para><b>Per-request journal flush.</b> The SQLite writer group-commits its command
	/// channel, and the pipeline acknowledges scheduler results only after their enclosing batch
	/// has committed. <see cref="OnBatchCommitted"/> therefore resolves exactly the commit
	/// receipt's URL hashes — no full-table scan, and never broader than what committed.</para>
	/// <para><b>Receipt-gated acknowledgement.</b>
	/// <see cref="OnBatchCommitted"/> acknowledges committed hashes to the CURRENT scheduler's
	/// <c>IRetryOwnershipAware</c> seam (null on the inactive cloud path, where the hook costs
	/// nothing); the legacy analyser no-result pathway (base-class <c>CompletePage</c>,
	/// <c>PerformCrawlAsAssetScanOnly</c>, <c>ProcessCachedPage</c>) acknowledges through
	/// <see cref="OnPageCompletedWithoutResult"/>. An analysed-URL save is covered by the analyser
	/// task, the writer result, and the scheduler commit receipt together, never by the task
	/// completing alone; withheld results keep the batch open until commit acknowledgement or
	/// restart reconciliation.</para>
	/// <para><b>Registry drain.</b> <see cref="OnAnalyzerDropped"/> removes the key
	/// from the attempt registry before the final journal classification, closing the race
	/// against a timed-out timer body.</para>
	/// </remarks>
	public sealed class RateLimitRecoveryHost : IDisposable
	{
		/// <summary>Resume restores at most this many journal rows per page, which bounds memory.</summary>
		public const int RestoreBatchSize = 1000;

		/// <summary>
		/// Reads host no-result hashes in batches smaller than the crawler queue flush. This keeps
		/// HTML documents reachable from analyser output live while acknowledgement itself remains
		/// bounded to the scheduler's 2,000-hash pending-acknowledgement limit.
		/// </summary>
		public const int NoResultFlushThreshold = 250;

		/// <summary>
		/// Upper bound on the no-result buffer after a failed acknowledgement returns hashes to it;
		/// anything beyond this is dropped oldest-first.
		/// </summary>
		internal const int MaxRetainedNoResultHashes = 2000;

		/// <summary>Warning in CLI/desktop, error in cloud (journal exception).</summary>
		internal const string JournalFaultTemplate =
			"Retry journal operation {Operation} failed; closing admission and pausing the audit (FR-28). WebsiteAuditCrawlId={WebsiteAuditCrawlId} State={State}";

		internal const string TransitionSubscriberFailedTemplate =
			"Transition subscriber threw. WebsiteAuditCrawlId={WebsiteAuditCrawlId}";

		internal const string CommitAcknowledgementFailedTemplate =
			"Scheduler commit acknowledgement failed. WebsiteAuditCrawlId={WebsiteAuditCrawlId}";

		internal const string NoResultAcknowledgementFailedTemplate =
			"Scheduler no-result acknowledgement failed; the batch is returned to the buffer for the next flush. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Count={Count}";

		private readonly ILogger _logger;
		private readonly RepeatedEventLog _repeatedEvents;
		private readonly TimeProvider _time;
		private readonly bool _isCloud = PageSchedulerSqliteCache.IsCloudHost();

		// Attempt scope of the analyser result currently in the pipeline. The analyser task
		// runs on the thread calling CompleteParseAsync/Crawl (a scheduler worker thread), so
		// the result sink stages its UrlResource write synchronously on the same ambient value.
		private static readonly System.Threading.AsyncLocal<RateLimitAttemptScope> CurrentAttempt = new();

		private readonly bool _previousStatusWasPaused;
		private bool _manualResumeConsumed;
		private readonly System.Threading.Lock _attachLock = new();
		private readonly System.Threading.Lock _noResultLock = new();
		private readonly List<long> _noResultHashes = new();
		private bool _noResultBufferClosed;
		private IRetryOwnershipAware? _ownership;
		private int _faulted;
		/// <summary>
		/// Starts at zero and is only incremented, so the first minted revision is 1 and later
		/// values strictly increase across threads.
		/// </summary>
		private long _rowRevision;
		private bool _disposed;
		private readonly ConcurrentDictionary<long, CapTerminalStaged> _capTerminalStaged = new();

		public RateLimitRecoveryHost(
			RateLimitRecoveryPolicy policy,
			RateLimitRecoveryLimits limits,
			IRateLimitRetryJournal journal,
			CrawlContext crawlContext,
			Serilog.ILogger logger,
			long auditId,
			bool previousStatusWasPaused = false,
			TimeProvider? timeProvider = null,
			IJitterSource? jitterSource = null)
		{
			Policy = policy ?? throw new ArgumentNullException(nameof(policy));
			ArgumentNullException.ThrowIfNull(limits);
			Journal = journal ?? throw new ArgumentNullException(nameof(journal));
			CrawlContext = crawlContext ?? throw new ArgumentNullException(nameof(crawlContext));
			var cc = crawlContext.CrawlConfiguration;
			// A context without crawl configuration gets RepeatedEventLog.None.
			_repeatedEvents = cc == null ? RepeatedEventLog.None : RepeatedEventLog.For(cc);
			_logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
			AuditId = auditId;
			_previousStatusWasPaused = previousStatusWasPaused;
			_time = timeProvider ?? TimeProvider.System;

			Coordinator = new RateLimitRecoveryCoordinator(
				policy, limits, _time, jitterSource ?? new RandomJitterSource(), _logger, auditId);
			Coordinator.TransitionPublished += OnTransitionPublished;
			Coordinator.TerminalActionRequested += OnTerminalActionRequested;

			_logger.Information(
				"Created. WebsiteAuditCrawlId={WebsiteAuditCrawlId} MaxRounds={MaxRounds} ExhaustionAction={ExhaustionAction} InitialCooldownSeconds={InitialCooldownSeconds} MaxRecoverySeconds={MaxRecoverySeconds} MaxAttemptsPerUrl={MaxAttemptsPerUrl} ConfiguredConcurrency={ConfiguredConcurrency} ConfiguredRate={ConfiguredRate}",
				auditId, policy.MaxConsecutiveRounds, policy.ExhaustionAction,
				policy.InitialCooldown.TotalSeconds, policy.MaxRecovery.TotalSeconds,
				policy.MaxAttemptsPerUrl, limits.ConfiguredConcurrency, limits.ConfiguredRate);
		}

		/// <summary>
		/// Creates the host from resolved settings. Returns <c>null</c> when the durable journal
		/// is unavailable (cloud without the enabled sqlite cache, or any cloud setting
		/// violation): settings validation rejects cloud-without-cache earlier, so this guard is
		/// defence in depth — the crawl proceeds without adaptive recovery.
		/// </summary>
		public static RateLimitRecoveryHost? Create(
			Settings settings,
			IWebsiteAuditorConfiguration configuration,
			IDatabaseSession session,
			CrawlContext crawlContext,
			Serilog.ILogger logger,
			long auditId,
			bool previousStatusWasPaused)
		{
			ArgumentNullException.ThrowIfNull(settings);
			ArgumentNullException.ThrowIfNull(configuration);
			ArgumentNullException.ThrowIfNull(session);

			var policy = RateLimitRecoveryPolicy.FromSettings(settings);
			var limits = LimitsFrom(configuration);
			var store = new SqliteRateLimitRetryStore(session, TimeProvider.System, logger);
			return new RateLimitRecoveryHost(
				policy, limits, store, crawlContext, logger, auditId, previousStatusWasPaused);
		}

		/// <summary>The configured-concurrency / configured-rate layer from crawler config.</summary>
		public static RateLimitRecoveryLimits LimitsFrom(IWebsiteAuditorConfiguration configuration)
		{
			ArgumentNullException.ThrowIfNull(configuration);
			var concurrency =
				RateLimitedCrawlScheduler.ResolveWorkerCount(configuration.MaxConcurrentThreadCount);
			// The rate is null, meaning no ceiling, when per-second limiting is disabled or the
			// configured count is zero or negative.
			double? rate = configuration.LimitUrlsPerSecond && configuration.MaxUrlsPerSecondCount > 0
				? configuration.MaxUrlsPerSecondCount
				: null;
			return new RateLimitRecoveryLimits(concurrency, rate);
		}

		/// <summary>Audit-scope coordinator transitions; the crawl loop forwards them as progress.</summary>
		public event Action<RateLimitRecoveryTransition>? TransitionPublished;

		/// <summary>Audit-scope terminal-action owner signals; the crawl loop posts a lifecycle request.</summary>
		public event Action<RateLimitTerminalActionRequested>? TerminalActionRequested;

		/// <summary>Shared log data for otherwise repeated faults. Total guard threshold; no rate ceiling.</summary>
		internal RepeatedEventLog RepeatedEvents => _repeatedEvents;

		/// <summary>The single state-machine instance the settings wire into the scheduler and crawl loop.</summary>
		public RateLimitRecoveryCoordinator Coordinator { get; }

		/// <summary>The durable retry journal backing crash-safe resume.</summary>
		public IRateLimitRetryJournal Journal { get; }

		public RateLimitRecoveryPolicy Policy { get; }
		public CrawlContext CrawlContext { get; }
		public long AuditId { get; }

		/// <summary>True once a journal failure has closed admission (observability / test seam).</summary>
		public bool IsFaulted => System.Threading.Volatile.Read(in _faulted) == 1;

		/// <summary>
		/// Mints the next monotonic <c>CrawlRateLimitRetry.RowRevision</c>; the executor
		/// asks for one per save plan, and the writer step recomputes <c>Generation</c> from it.
		/// </summary>
		public long NextRowRevision() => Interlocked.Increment(ref _rowRevision);

		/// <summary>
		/// Attaches the current attempt's scheduler (called on every fresh crawl phase, including
		/// after a resume) and subscribes owner requests. Attaching
		/// also installs the retry-acknowledgement hooks: hosts that do not
		/// implement <c>IRetryOwnershipAware</c> (the inactive cloud patterns) are left untouched.
		/// </summary>
		public void Attach(IPageScheduler scheduler)
		{
			if (scheduler is IRetryOwnershipAware ownership)
			{
				Attach(ownership);
			}
		}

		/// <summary>
		/// Attaches a scheduler that opts into receipt-gated retry acknowledgement: journal rows
		/// and the retained hashes are held until the saving batch and its callback commit.
		/// The CURRENT scheduler is recorded for the commit / no-result acknowledgement paths; the
		/// seam must never be enabled without a matching ack path.
		/// </summary>
		private void Attach(IRetryOwnershipAware ownership)
		{
			using (_attachLock.EnterScope())
			{
				// The retention flag is set on the scheduler in the same locked step that records
				// it as the acknowledgement target, so retained evidence always has an
				// acknowledgement path.
				ownership.RetainDispatchEvidenceUntilCommitted = true;
				_ownership = ownership;
			}
		}

		/// <summary>
		/// Reconciles unresolved outcomes against the durable checkpoint on start or restart
		/// rehydrates the coordinator, and — for a manual resume of a paused audit —
		/// signals <c>Resume</c> so the coordinator starts a fresh round. Called
		/// by the crawl loop once per page after publishing the plan, before any worker starts.
		/// </summary>
		public RateLimitRecoveryRestoreResult ReconcileAndRestore(IRetryOwnershipAware scheduler)
		{
			// A null scheduler skips attaching, and reconciliation runs without scheduler state.
			if (scheduler != null)
				Attach(scheduler);

			try
			{
				Journal.VerifySchema();
				var checkpoint = Journal.LoadCheckpointAsync(CancellationToken.None).GetAwaiter().GetResult();
				// A manual resume holds only when the caller reports a previously paused status,
				// and only for the first restore of this audit; a Paused checkpoint alone is kept.
				bool manualResume = _previousStatusWasPaused && !_manualResumeConsumed;
				_manualResumeConsumed = true;

				var reconcile = Journal.Reconcile(scheduler, manualResume);
				// The reconciled checkpoint takes precedence; the one loaded before reconciliation
				// is the fallback. When both are null the coordinator is left untouched and the
				// result reports state Normal.
				var effective = reconcile.Checkpoint ?? checkpoint;
				if (effective == null)
				{
					_logger.Information(
						"No checkpoint; recovery starts fresh. WebsiteAuditCrawlId={WebsiteAuditCrawlId}", AuditId);
					return new RateLimitRecoveryRestoreResult(false, manualResume, 0, RateLimitRecoveryState.Normal);
				}

				// Rows are loaded only when reconciliation marks the journal resumable, and at
				// most RestoreBatchSize of them. Otherwise the coordinator is rebuilt from the
				// checkpoint with an empty list.
				IReadOnlyList<RateLimitRetryDescriptor> unresolved =
					reconcile.Resumable
					? Journal.EnumerateUnresolved(RestoreBatchSize).ToList()
					: Array.Empty<RateLimitRetryDescriptor>();
				var state = Restore(effective, unresolved, manualResume);
				return new RateLimitRecoveryRestoreResult(true, manualResume, unresolved.Count, state);
			}
			catch (RateLimitJournalException ex)
			{
				// The host is faulted, which pauses the audit, and the exception is rethrown so
				// the caller also stops starting workers.
				Fault("ReconcileAndRestore", ex);
				throw;
			}
		}

		/// <summary>
		/// Restores the coordinator from a checkpoint and its unresolved rows. <paramref name="manualResume"/>
		/// means the user (or the UI control) explicitly resumed a paused audit: only then is the
		/// checkpoint state presented as a fresh round. A non-manual restart —
		/// including from a paused checkpoint — preserves the state and the absolute deadline.
		/// </summary>
		public RateLimitRecoveryState Restore(
			RateLimitCoordinatorCheckpoint checkpoint, IReadOnlyList<RateLimitRetryDescriptor> unresolved, bool manualResume)
		{
			ArgumentNullException.ThrowIfNull(checkpoint);
			ArgumentNullException.ThrowIfNull(unresolved);

			LogPolicyDrift(checkpoint);

			Coordinator.RestoreFromCheckpoint(checkpoint, unresolved);

			bool manualResumeApplied = false;
			// Manual resume is applied only when the restored state is Paused. Any other restored
			// state is kept as is, together with its deadline.
			if (manualResume && Coordinator.State == RateLimitRecoveryState.Paused)
				manualResumeApplied = Coordinator.ManualResume();

			_logger.Information(
				"Coordinator rehydrated. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Mode={Mode} CheckpointState={CheckpointState} State={State} Generation={Generation} Round={Round} Unresolved={Unresolved} BudgetDeadlineUtc={BudgetDeadlineUtc} ManualResumeApplied={ManualResumeApplied}",
				AuditId, manualResume ? "manual resume" : "restart", checkpoint.State, Coordinator.State,
				checkpoint.Generation, checkpoint.ConsecutiveRounds, unresolved.Count,
				checkpoint.BudgetDeadlineUtc, manualResumeApplied);
			return Coordinator.State;
		}

		/// <summary>
		/// Writer <c>afterCommit</c> callback: resolves exactly the committed batch's URL
		/// hashes and acknowledges those hashes to the CURRENT scheduler's retry-ownership seam,
		/// which is also where withheld per-phase results become unacknowledged and are recovered
		/// through the durable journal after restart. A failed batch (checkpoint partial rollback
		/// aside) leaves its rows and retained hashes inside <c>Dispatching</c> for the scheduler
		/// to return to <c>Scheduled</c>. Journal failure closes admission.
		/// </summary>
		public void OnBatchCommitted(UrlResourceBatchReceipt receipt)
		{
			if (receipt == null)
				return;

			// A batch that did not commit faults the host and acknowledges nothing, so its
			// retained hashes stay with the scheduler.
			if (!receipt.Committed)
			{
				Fault("UrlResource batch commit", receipt.Error
					?? new InvalidOperationException("UrlResource batch did not commit."));
				return;
			}

			try
			{
				int resolved = 0;
				foreach (var urlHash in receipt.UrlHashes)
				{
					// A staged terminal-429 entry is removed and closed as UriTerminal429 before
					// the generic commit resolution below. Removing it first means each staged
					// entry is consumed exactly once, and its attempt and 429 counts reach the
					// journal with that disposition.
					if (_capTerminalStaged.TryRemove(urlHash, out var staged) &&
						Journal.ResolveWithDisposition(
							staged.Key,
							RateLimitRetryDisposition.UriTerminal429,
							staged.AttemptCount,
							staged.RateLimit429Count))
					{
						resolved++;
					}
				}

				// Rows already closed by the staged pass above are counted there. The two counts
				// are summed only for the log line, so Resolved can be lower than BatchSize when
				// some hashes had no open row.
				resolved += Journal.ResolveCommitted(receipt.UrlHashes);
				if (resolved > 0)
				{
					_logger.Information(
						"Retry records resolved by commit receipt. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Resolved={Resolved} BatchSize={BatchSize}",
						AuditId, resolved, receipt.UrlHashes.Length);
				}
			}
			catch (RateLimitJournalException ex)
			{
				Fault("ResolveCommitted", ex);
			}

			// The current scheduler is read under the attach lock and called outside it, so a slow
			// acknowledgement never blocks Attach.
			IRetryOwnershipAware? ownership;
			using (_attachLock.EnterScope())
			{
				ownership = _ownership;
			}

			try
			{
				// This runs even after a journal fault above, so the scheduler still releases
				// hashes that did commit.
				ownership?.AcknowledgeCommitted(receipt.UrlHashes);
			}
			catch (Exception ex)
			{
				// An acknowledgement failure is only logged, subject to the repeated-event guard.
				// It never faults the host, because the journal itself has not failed.
				if (_repeatedEvents.ShouldLog(_logger, CommitAcknowledgementFailedTemplate, ex))
				{
					if (_isCloud)
						_logger.Error(ex, CommitAcknowledgementFailedTemplate, AuditId);
					else
						_logger.Warning(ex, CommitAcknowledgementFailedTemplate, AuditId);
				}
			}
		}

		/// <summary>The crawl stage for a queued depth (the scheduler labels requests once, at accept).</summary>
		public static SchedulerCrawlStage StageForDepth(int crawlDepth) =>
			SchedulerCrawlStageExtensions.GetCrawlerPageSchedulerTypeByCrawlDepth(crawlDepth);

		// ----- per-attempt attachment (called by the pipeline / scheduler frames) -----

		/// <summary>The current attempt's scope, or <c>null</c> off the pipeline (tests, no-retry paths).</summary>
		internal static RateLimitAttemptScope? CurrentScope => CurrentAttempt.Value;

		/// <summary>Establishes the ambient scope for the current async flow; restores the prior one on dispose.</summary>
		internal static RateLimitAttemptScope BeginAttempt(AdmissionLease lease)
		{
			var scope = new RateLimitAttemptScope(lease);
			// The AsyncLocal value flows into awaits started from here, so the result sinks on the
			// same flow see this scope.
			CurrentAttempt.Value = scope;
			return scope;
		}

		internal static void EndAttempt(RateLimitAttemptScope scope)
		{
			// The ambient value is cleared only when it is still this scope, so ending an outer
			// scope never clears an inner one that replaced it.
			if (ReferenceEquals(CurrentAttempt.Value, scope))
				CurrentAttempt.Value = null;
		}

		/// <summary>
		/// A real crawled result (page or asset analysis report) was pushed onto the normal queue:
		/// the whole scheduled batch — retained no-result hashes included, covering HTML parents
		/// whose assets produced the report — closes when that batch commits (receipt-gated
		/// acknowledgement). The analyser result sinks call this on their own awaited flow.
		/// </summary>
		public void MarkResultQueued() => CurrentScope?.MarkResultQueued();

		/// <summary>
		/// The analyser is parked awaiting rate-limit recovery: the result it already
		/// staged must not join the normal pipeline. Withholding also acknowledges the batch's
		/// no-result hashes — the staged result file IS durable evidence (written synchronously on
		/// the analyser task, ahead of the retry journal row), and they must not wait for the next
		/// buffer flush, which may never come once the queue stops at the rate limit.</summary>
		public void MarkResultWithheld() => CurrentScope?.MarkResultWithheld();

		/// <summary>
		/// The analyser dropped its result (reports dropped, file could not be read, Puppeteer
		/// page closure, serialization or file-write race). Removes the registry key
		/// first, then closes the record into its final disposition — but only the record THIS key
		/// inserted: a release task that timed out on the pipeline returned its slot without
		/// writing a row, and a later owner — possibly another audit sharing the binding — may
		/// have inserted a fresh journal row for the same URL. A host on a
		/// <b>different</b> audit than the scope is defence in depth: the registry is
		/// audit-scoped, so a matching key always carries this audit.
		/// </summary>
		public void OnAnalyzerDropped(long uriHash, int crawlDepth) =>
			OnAnalyzerDropped(new RateLimitRetryKey(uriHash, StageForDepth(crawlDepth).ToString()));

		/// <summary>As above with a known key — the scope's staged descriptor path.</summary>
		public void OnAnalyzerDropped(RateLimitRetryKey key)
		{
			try
			{
				CapTerminalStaged? staged = null;
				// The pair-matching TryRemove deletes the entry only if it is still the same
				// instance read a moment earlier and its key, stage included, equals this key. A
				// newer staging for the same URL hash, or one for a different stage, is left in
				// place.
				if (_capTerminalStaged.TryGetValue(key.UriHash, out var current) && current.Key == key &&
					_capTerminalStaged.TryRemove(new KeyValuePair<long, CapTerminalStaged>(key.UriHash, current)))
				{
					staged = current;
				}

				// Staged counts are passed only when this key owned the staged entry. Otherwise
				// both are null and the journal keeps whatever counts the row already holds.
				if (Journal.ResolveWithDisposition(
					key,
					RateLimitRetryDisposition.AnalyzerDropped,
					staged?.AttemptCount,
					staged?.RateLimit429Count))
				{
					_logger.Warning(
						"Retry record closed because the analyser dropped its result. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Stage={Stage}",
						AuditId, key.Stage);
				}
			}
			catch (RateLimitJournalException ex)
			{
				Fault("ResolveWithDisposition", ex);
			}
		}

		/// <summary>
		/// A page finished the normal pipeline without a crawled Result (cache hit, assets-only
		/// scan, noindex / dedup / external script-host skips): acknowledge its dispatch evidence.
		/// Hashes are retained until a scheduler flush point can acknowledge them in bounded
		/// chunks, so a very large no-result run cannot force an unbounded scheduler ack list.
		/// Hashes are returned to the buffer (never lost) when the scheduler's retained
		/// pending-acknowledgement capacity would otherwise overflow, or when a host closes.
		/// </summary>
		public void OnPageCompletedWithoutResult(long uriHash)
		{
			// A hash of zero is ignored and never buffered.
			if (uriHash == 0L)
				return;

			long[]? snapshot = null;
			using (_noResultLock.EnterScope())
			{
				if (_noResultBufferClosed)
				{
					// The audit is finishing. Keep the hash for restart reconciliation and avoid
					// acknowledging evidence with no later internet/closure point.
					_logger.Debug(
						"Host disposed; no-result hash dropped and left to restart reconciliation. WebsiteAuditCrawlId={WebsiteAuditCrawlId} UriHash={UriHash}",
						AuditId, uriHash);
					return;
				}

				_noResultHashes.Add(uriHash);

				// At 250 buffered hashes the buffer is swapped out and acknowledged, so each
				// scheduler call carries about 250 hashes.
				if (_noResultHashes.Count >= NoResultFlushThreshold)
				{
					snapshot = _noResultHashes.ToArray();
					_noResultHashes.Clear();
				}
			}

			// Acknowledgement runs outside _noResultLock. A failure re-enters that lock in
			// ReturnUnacknowledged, which would otherwise block other completions for the duration
			// of the scheduler call.
			if (snapshot != null)
				AcknowledgeNoResult(snapshot);
		}

		public void FlushCompletedWithoutResult()
		{
			FlushCompletedWithoutResult(closeBuffer: false);
		}

		private void FlushCompletedWithoutResult(bool closeBuffer)
		{
			long[] snapshot;
			using (_noResultLock.EnterScope())
			{
				// The buffer is closed before the empty check, so a close with nothing buffered
				// still blocks later additions.
				if (closeBuffer)
					_noResultBufferClosed = true;

				if (_noResultHashes.Count == 0)
					return;

				snapshot = _noResultHashes.ToArray();
				_noResultHashes.Clear();
			}

			AcknowledgeNoResult(snapshot);
		}

		private void AcknowledgeNoResult(long[] uriHashes)
		{
			IRetryOwnershipAware? ownership;
			using (_attachLock.EnterScope())
			{
				ownership = _ownership;
			}

			try
			{
				// With no scheduler attached the snapshot is discarded without acknowledgement,
				// and the durable journal rows remain for reconciliation.
				ownership?.AcknowledgeNoResult(uriHashes);
			}
			catch (Exception ex)
			{
				if (_repeatedEvents.ShouldLog(_logger, NoResultAcknowledgementFailedTemplate, ex))
				{
					if (_isCloud)
						_logger.Error(ex, NoResultAcknowledgementFailedTemplate, AuditId, uriHashes.Length);
					else
						_logger.Warning(ex, NoResultAcknowledgementFailedTemplate, AuditId, uriHashes.Length);
				}
				// Only a thrown exception returns the hashes to the buffer. A call that returns
				// normally counts as acknowledged.
				ReturnUnacknowledged(uriHashes);
			}
		}

		private void ReturnUnacknowledged(long[] uriHashes)
		{
			int dropped;
			using (_noResultLock.EnterScope())
			{
				if (_noResultBufferClosed)
				{
					// Once the buffer is closed, nothing is re-buffered. Every returned hash
					// counts as dropped and is left to restart reconciliation.
					dropped = uriHashes.Length;
				}
				else
				{
					// Returned hashes go to the front, ahead of hashes buffered since the snapshot
					// was taken, so the front always holds the oldest evidence. For example, 2,000
					// returned plus 300 newer gives 2,300, which drops the 300 oldest returned
					// hashes and keeps the 2,000 cap.
					_noResultHashes.InsertRange(0, uriHashes);
					// A count of zero or less means everything fits under
					// MaxRetainedNoResultHashes and nothing is removed.
					dropped = _noResultHashes.Count - MaxRetainedNoResultHashes;
					if (dropped > 0)
					{
						// Preserve the newest retained evidence. Older evidence was already
						// returned to the buffer; restart reconciliation is the durable fallback.
						_noResultHashes.RemoveRange(0, dropped);
					}
				}
			}

			if (dropped > 0)
			{
				_logger.Warning(
					"No-result buffer is full; {Dropped} unacknowledged hashes are left to restart reconciliation. WebsiteAuditCrawlId={WebsiteAuditCrawlId}",
					dropped, AuditId);
			}
		}

		/// <summary>The staged terminal-429 handoff from the pipeline dispatch delegate.</summary>
		public void OnCapTerminalStaged(RateLimitRetryKey key, int attemptCount, int rateLimit429Count)
		{
			// The last staging for a URL hash wins. Keying by hash alone means a later stage for
			// the same URL replaces an earlier one.
			_capTerminalStaged[key.UriHash] = new CapTerminalStaged(key, attemptCount, rateLimit429Count);
		}

		/// <summary>
		/// End-of-audit / cancellation pass: flushes remaining no-result hashes, then
		/// resolves every retained non-terminal row <c>NotRetriedAuditFinished</c> with a
		/// <c>ResolvedAtUtc</c>. Without this a cancelled audit leaves rows Fetched/Scheduled and
		/// the next restart would resurrect a finished audit. Returns the number abandoned;
		/// journal failure closes admission.
		/// </summary>
		public int AbandonUnresolved()
		{
			try
			{
				// No-result hashes are flushed before the bulk resolve, so acknowledged pages
				// reach the scheduler first.
				FlushCompletedWithoutResult();
				int count = Journal.ResolveAllUnresolved(RateLimitRetryDisposition.NotRetriedAuditFinished);
				if (count > 0)
				{
					_logger.Warning(
						"Unresolved retries abandoned because the audit finished. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Abandoned={Abandoned}",
						AuditId, count);
				}

				return count;
			}
			catch (RateLimitJournalException ex)
			{
				Fault("ResolveAllUnresolved", ex);
				// Zero is returned on fault, the same value as when nothing was abandoned. Check
				// IsFaulted to tell the two apart.
				return 0;
			}
		}

		/// <summary>
		/// Applies a manual lifecycle request (resume / skip / cancel) to the coordinator; returns
		/// whether it was accepted (<c>null</c> Action-less / stopped-coordinator semantics — see
		/// <see cref="RateLimitRecoveryCoordinator.NotifyLifecycleAction"/>). Queued and in-flight
		/// requests are flushed first so the coordinator's pending count and rows are current.
		/// </summary>
		public bool NotifyLifecycleAction(RateLimitLifecycleAction action)
		{
			// Once disposed, every request is reported as not accepted without touching the
			// coordinator.
			if (_disposed)
				return false;
			// Buffered no-result hashes are acknowledged first, so the coordinator sees current
			// pending counts when it applies the action.
			FlushCompletedWithoutResult();
			bool accepted = Coordinator.NotifyLifecycleAction(action);
			_logger.Information(
				"Lifecycle action {LifecycleAction} {Result}. WebsiteAuditCrawlId={WebsiteAuditCrawlId} State={State}",
				action, accepted ? "accepted" : "ignored (already terminal)", AuditId, Coordinator.State);
			return accepted;
		}

		// ----- journal failure contract -----

		/// <summary>
		/// Handles a journal failure: logs once (semantic-id template), closes
		/// admission, drains retained requests, cancels accepted work so it returns <c>Pending</c>,
		/// and pauses through the loop seam. Idempotent.
		/// </summary>
		public void Fault(string operation, Exception error)
		{
			// Only the first caller proceeds, so concurrent journal failures log once and post a
			// single pause. IsFaulted stays true for the rest of the host's life.
			if (Interlocked.Exchange(ref _faulted, 1) == 1)
				return;

			// Warning in CLI/desktop, error in cloud. Recorded at most once (the guard above),
			// so each occurrence still shows its ERR file context.
			if (!_isCloud && error.GetBaseException() is SqliteException)
				_logger.Warning(error, JournalFaultTemplate, operation, AuditId, Coordinator.State);
			else
				_logger.Error(error, JournalFaultTemplate, operation, AuditId, Coordinator.State);

			// Posted directly rather than via Coordinator.NotifyLifecycleAction: the coordinator may
			// already have reached a terminal state, but the audit must still be paused explicitly.
			Post(new RateLimitLifecycleRequest(
				RateLimitLifecycleAction.Pause,
				ReasonCode: "JournalFault",
				Message:
					"Audit paused — rate limit retry journal error (" + operation + "). Pending URLs have been preserved; resume the audit to continue.",
				RequestedUtc: _time.GetUtcNow()));
			Coordinator.NotifyLifecycleAction(RateLimitLifecycleAction.Pause);
		}

		/// <summary>Unsubscribes before returning so no transition publishes after the host is gone.</summary>
		public void Dispose()
		{
			if (_disposed)
				return;
			// Remaining hashes are flushed and the buffer is closed in one locked step, so any
			// later OnPageCompletedWithoutResult is dropped instead of buffered. This runs before
			// _disposed is set, because the flush needs the attached scheduler.
			FlushCompletedWithoutResult(closeBuffer: true);
			_disposed = true;
			// Both handlers are unsubscribed before the coordinator is disposed, so a transition
			// raised during its shutdown never reaches the checkpoint writer or the crawl loop.
			Coordinator.TransitionPublished -= OnTransitionPublished;
			Coordinator.TerminalActionRequested -= OnTerminalActionRequested;
			Coordinator.Dispose();
		}

		// ----- event handling -----

		private void OnTransitionPublished(RateLimitRecoveryTransition transition)
		{
			// Late transitions from a coordinator timer after disposal are ignored, so no
			// checkpoint is written and no subscriber is called.
			if (_disposed)
				return;

			try
			{
				// The checkpoint is saved before subscribers hear about the transition. A failed
				// save still lets the transition be logged and forwarded.
				Journal.SaveCheckpointAsync(transition.Checkpoint, CancellationToken.None).GetAwaiter().GetResult();
			}
			catch (RateLimitJournalException ex)
			{
				Fault("SaveCheckpoint", ex);
			}

			var s = transition.Snapshot;
			_logger.Information(
				"{PreviousState} -> {State} ({ReasonCode}). WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} MaxRounds={MaxRounds} RawRateLimitCount={RawRateLimitCount} RetryDebt={RetryDebt} AbandonedByCap={AbandonedByCap} InFlight={InFlight} EffectiveConcurrency={EffectiveConcurrency} EffectiveRate={EffectiveRate} RemainingDelaySeconds={RemainingDelaySeconds} BudgetRemainingSeconds={BudgetRemainingSeconds}",
				transition.PreviousState, transition.State, transition.ReasonCode,
				AuditId, s.Generation, s.ConsecutiveRounds, s.MaxRounds, s.RawRateLimitCount, s.RetryDebtCount,
				s.AbandonedByCapCount, s.InFlightCount, s.EffectiveConcurrency, s.EffectiveRate,
				s.RemainingDelaySeconds, s.BudgetRemainingSeconds);

			try
			{
				TransitionPublished?.Invoke(transition);
			}
			catch (Exception ex)
			{
				// Subscriber failures pass through the repeated-event guard, so a handler that
				// throws on every transition cannot flood the log.
				if (_repeatedEvents.ShouldLog(_logger, TransitionSubscriberFailedTemplate, ex))
					_logger.Error(ex, TransitionSubscriberFailedTemplate, AuditId);
			}
		}

		private void OnTerminalActionRequested(RateLimitTerminalActionRequested request)
		{
			if (_disposed)
				return;

			// Every exhaustion action other than Finish maps to Pause.
			var action = request.Action == RateLimitExhaustionAction.Finish
				? RateLimitLifecycleAction.Finish
				: RateLimitLifecycleAction.Pause;
			var message = action == RateLimitLifecycleAction.Finish
				? "Crawling finished early due to rate limiting. Some URLs were not audited."
				: "Audit paused — rate limit. Dalrotix paused this audit after repeated HTTP 429 (rate limit) responses from the website. Pending URLs have been preserved; resume the audit when the website is ready to be crawled again.";

			// Post returns false when the crawl loop already holds a request. The request is
			// logged as ignored, but subscribers are still invoked below.
			bool posted = Post(new RateLimitLifecycleRequest(
				action,
				request.ReasonCode,
				message,
				_time.GetUtcNow(),
				request.Snapshot));
			_logger.Warning(
				"{LifecycleAction} {Result} ({ReasonCode}). WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} MaxRounds={MaxRounds} RawRateLimitCount={RawRateLimitCount} RetryDebt={RetryDebt} InFlight={InFlight}",
				action, posted ? "posted to the crawl loop" : "already requested; ignored",
				request.ReasonCode, AuditId, request.Snapshot.Generation, request.Snapshot.ConsecutiveRounds,
				request.Snapshot.MaxRounds, request.Snapshot.RawRateLimitCount, request.Snapshot.RetryDebtCount,
				request.Snapshot.InFlightCount);

			try
			{
				TerminalActionRequested?.Invoke(request);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Subscriber threw. WebsiteAuditCrawlId={WebsiteAuditCrawlId}", AuditId);
			}
		}

		private bool Post(RateLimitLifecycleRequest request) =>
			CrawlContext.TryPostRateLimitLifecycleRequest(request);

		/// <summary>
		/// Checkpoint budgets spend the persisted duration; a live-policy increase extends the
		/// remaining allowance on restart while the absolute deadline stays
		/// restored. Changes to the presentation or
		/// scheduler dials after start are rejected by settings audit fingerprinting instead.
		/// </summary>
		private void LogPolicyDrift(RateLimitCoordinatorCheckpoint checkpoint)
		{
			var p = Policy;
			// Policy durations are truncated to whole seconds before comparison, so a 90.7-second
			// cooldown matches a stored 90. Sub-second changes never count as drift.
			bool drifted =
				checkpoint.MaxConsecutiveRounds != p.MaxConsecutiveRounds ||
				!string.Equals(checkpoint.ExhaustionAction, p.ExhaustionAction.ToString(), StringComparison.Ordinal) ||
				checkpoint.InitialCooldownSeconds != (int)p.InitialCooldown.TotalSeconds ||
				checkpoint.MaxRecoverySeconds != (int)p.MaxRecovery.TotalSeconds ||
				checkpoint.MaxAttemptsPerUrl != p.MaxAttemptsPerUrl;
			if (!drifted)
				return;

			_logger.Information(
				"Global rate-limit settings changed since the checkpoint; the live policy applies. WebsiteAuditCrawlId={WebsiteAuditCrawlId} CheckpointRounds={CheckpointRounds} LiveRounds={LiveRounds} CheckpointAction={CheckpointAction} LiveAction={LiveAction} CheckpointCooldown={CheckpointCooldown} LiveCooldown={LiveCooldown} CheckpointBudget={CheckpointBudget} LiveBudget={LiveBudget} CheckpointCap={CheckpointCap} LiveCap={LiveCap}",
				AuditId, checkpoint.MaxConsecutiveRounds, p.MaxConsecutiveRounds, checkpoint.ExhaustionAction,
				p.ExhaustionAction, checkpoint.InitialCooldownSeconds, (int)p.InitialCooldown.TotalSeconds,
				checkpoint.MaxRecoverySeconds, (int)p.MaxRecovery.TotalSeconds, checkpoint.MaxAttemptsPerUrl,
				p.MaxAttemptsPerUrl);
		}

		private sealed record CapTerminalStaged(
			RateLimitRetryKey Key,
			int AttemptCount,
			int RateLimit429Count);
	}
}
