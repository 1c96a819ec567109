/*
 * Gates crawl attempts around internal HTTP 429 responses. Callers get an AdmissionLease from
 * TryAdmit, guided by NextDispatch or WaitUntilEligibleAsync, and hand it back through
 * ReportOutcome or Release. A 429 records per-URI retry debt and opens a freeze round, which moves
 * Draining → CoolingDown → Probing → Recovering and then back to Normal. Recovering uses a ramped
 * concurrency and rate overlay that doubles after each healthy interval. All mutable state sits
 * behind one lock, and a one-shot timer is rearmed to the next deadline. Events queued under the
 * lock are published after it is released, and checkpoints map monotonic offsets to UTC so
 * RestoreFromCheckpoint can rebuild a session.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dalrotix.Core.Crawler.RateLimiting;

public sealed partial class RateLimitRecoveryCoordinator : IDisposable
{
    /// <summary>
    /// Length of one ramp interval. An interval that saw an internal 2xx and no 429 doubles the
    /// overlay concurrency and rate, each capped at its target.
    /// </summary>
    private static readonly TimeSpan RampInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Once the overlay is at target, this much time must pass with at least one 2xx before the
    /// round counter resets and the state returns to Normal.
    /// </summary>
    private static readonly TimeSpan StabilityWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound for the doubled cooldown computed when a drain ends, before any Retry-After
    /// floor or jitter is applied.
    /// </summary>
    private static readonly TimeSpan MaxFallbackDelay = TimeSpan.FromSeconds(300);
    /// <summary>
    /// Upper bound handed to the jitter source. The sampled amount is added on top of the cooldown
    /// floor.
    /// </summary>
    private static readonly TimeSpan MaxJitter = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Smallest period the timer is armed with, so a due time only a few ticks ahead still gets a
    /// positive timer period.
    /// </summary>
    private static readonly TimeSpan MinimumTimerLead = TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Bounds the round-based left shift of the initial cooldown. With a 10 s initial cooldown,
    /// round 3 shifts by 2 to give 40 s, and the 300 s cap applies long before this exponent is
    /// reached.
    /// </summary>
    private const int MaxDoublingExponent = 24;

    // ---------- policy ----------
    private readonly RateLimitRecoveryPolicy _policy;
    /// <summary>
    /// Configured concurrency, configured rate and ramp rate target. The overlay starts below these
    /// and climbs toward them.
    /// </summary>
    private readonly RateLimitRecoveryLimits _limits;
    /// <summary>
    /// Every time value comes from here: monotonic offsets through GetElapsedTime, and wall-clock
    /// UTC through GetUtcNow for checkpoints and Retry-After ages.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Source of the random extra delay added when a drain completes.
    /// </summary>
    private readonly IJitterSource _jitter;
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Only written into log properties, to correlate entries with one crawl.
    /// </summary>
    private readonly long _auditId;
    /// <summary>
    /// Base timestamp for Now(), so every TimeSpan instant in this class is an offset from
    /// construction.
    /// </summary>
    private readonly long _originTimestamp;
    /// <summary>
    /// One-shot timer whose callback is OnTimer. It never repeats; RearmTimerLocked sets or clears
    /// its due time after each step.
    /// </summary>
    private readonly ITimer _timer;


    // ---------- guarded by _lock ----------
    private readonly System.Threading.Lock _lock = new();

    /// <summary>
    /// Pre-incremented before use, so the first entry gets 1. Sequences are unique, which the age
    /// comparer relies on to keep entries distinct in the sorted set.
    /// </summary>
    private long _nextSequence;

    /// <summary>Admitted attempts, keyed by lease id.</summary>
    private readonly Dictionary<Guid, AdmissionLease> _inFlight = [];

    /// <summary>Retry debt, keyed by resolved key; one entry per URI.</summary>
    private readonly Dictionary<RateLimitRetryKey, RetryEntry> _debt = [];

    /// <summary>Pending retry entries ordered by enqueue (sequence) only — never by delay or key.</summary>
    private readonly SortedSet<RetryEntry> _pendingByAge = new(RetryEntryAgeComparer.Instance);

    /// <summary>
    /// Changed only through SetStateLocked, so each change is logged and queued for publication.
    /// </summary>
    private RateLimitRecoveryState _state;

    /// <summary>Incremented at each round start, probe admission and manual resume.</summary>
    private int _generation;

    /// <summary>State/counter mutation counter within a generation.</summary>
    private long _revision;

    /// <summary>
    /// Rounds opened since the last stable reset. It is compared against MaxConsecutiveRounds and
    /// drives the cooldown doubling, and is cleared by TryResetLocked and ManualResume.
    /// </summary>
    private int _consecutiveRounds;
    /// <summary>
    /// Cumulative across rounds. It is checkpointed and is not cleared by a stable reset.
    /// </summary>
    private long _rawRateLimitCount;
    /// <summary>
    /// Cumulative count of 429s accepted as URI-terminal under the per-URL cap. It is checkpointed
    /// and never cleared.
    /// </summary>
    private long _abandonedByCapCount;

    /// <summary>
    /// Set when the first round of a session opens; later rounds keep it.
    /// </summary>
    private TimeSpan? _sessionStart;
    /// <summary>
    /// Session start plus MaxRecovery. Once reached in a frozen or recovering state, the
    /// budget-expired terminal request fires.
    /// </summary>
    private TimeSpan? _budgetDeadline;
    /// <summary>
    /// In CoolingDown, the earliest instant a probe may start.
    /// </summary>
    private TimeSpan? _eligibleAt;
    /// <summary>
    /// Latest Retry-After deadline collected while Draining. It raises the cooldown floor when the
    /// drain completes.
    /// </summary>
    private TimeSpan? _headerDeadline;

    /// <summary>A Retry-After delay in the current round reached the budget deadline.</summary>
    private bool _headerBeyondBudget;

    private TimeSpan? _lastCompletion;
    /// <summary>
    /// Reason attached to the latest transition. It goes into snapshots and checkpoints, and a
    /// lifecycle action that follows a terminal request keeps it.
    /// </summary>
    private string _reasonCode = "None";
    /// <summary>
    /// Waiters await this task. SignalLocked completes it and replaces it, but only after it was
    /// handed out.
    /// </summary>
    private TaskCompletionSource _signal = NewSignal();
    /// <summary>
    /// While set, RequestTerminalLocked does nothing, so the terminal event fires at most once.
    /// Only ManualResume clears it.
    /// </summary>
    private bool _terminalLatched;
    /// <summary>
    /// Once set, TryAdmit refuses and timer callbacks return without doing anything.
    /// </summary>
    private bool _disposed;

    // Overlay
    private bool _overlayActive;
    /// <summary>
    /// Concurrency cap used only while the overlay is active. EnterRecoveringLocked starts it at 1.
    /// </summary>
    private int _effectiveConcurrency;
    /// <summary>
    /// Starts per second under the overlay. Its reciprocal is the spacing that CreateLeaseLocked
    /// puts between starts.
    /// </summary>
    private double _effectiveRate;
    /// <summary>
    /// Start of the current ramp interval. RampTickLocked advances it by whole intervals.
    /// </summary>
    private TimeSpan _intervalStart;
    /// <summary>
    /// Whether the current ramp interval saw an internal 2xx since it began.
    /// </summary>
    private bool _intervalHad2xx;
    /// <summary>
    /// Whether the current ramp interval saw a cap-accepted 429 since it began.
    /// </summary>
    private bool _intervalHad429;
    /// <summary>
    /// Instant the overlay first reached both targets. It is null until then.
    /// </summary>
    private TimeSpan? _atTargetSince;
    /// <summary>
    /// Whether a 2xx arrived since the stability window began. TryResetLocked requires it.
    /// </summary>
    private bool _windowHad2xx;
    /// <summary>
    /// Earliest instant the next attempt may start under the overlay.
    /// </summary>
    private TimeSpan _nextStartAllowed;
    /// <summary>
    /// Start of the in-flight probe. Used to space the first overlay start after a classified
    /// probe.
    /// </summary>
    private TimeSpan? _probeStartedAt;

    /// <summary>Set when the current wait signal has been handed out; only then is it completed and replaced.</summary>
    private bool _signalObserved;

    /// <summary>
    /// Tracks whether the timer has a due time, so disarming only calls Change when needed.
    /// </summary>
    private bool _timerArmed;

    /// <summary>Transitions queued under the lock, published after release, in order.</summary>
    private List<Action>? _queuedEvents;

    /// <summary>
    /// The overlay fields are seeded from the limits here but stay unused until
    /// EnterRecoveringLocked activates the overlay.
    /// </summary>
    public RateLimitRecoveryCoordinator(
        RateLimitRecoveryPolicy policy,
        RateLimitRecoveryLimits limits,
        TimeProvider timeProvider,
        IJitterSource jitterSource,
        Serilog.ILogger logger,
        long auditId = 0)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _limits = limits ?? throw new ArgumentNullException(nameof(limits));
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _jitter = jitterSource ?? throw new ArgumentNullException(nameof(jitterSource));
        // ForContext tags every log event from this instance with the coordinator type.
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
        _auditId = auditId;
        _originTimestamp = _time.GetTimestamp();
        _effectiveConcurrency = limits.ConfiguredConcurrency;
        _effectiveRate = limits.RampRateTarget;
        // Created disarmed: infinite due time and infinite period, until the first
        // RearmTimerLocked schedules it.
        _timer = _time.CreateTimer(_ => OnTimer(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Invoked once per coordinator state publication, after the lock is released, in order.</summary>
    public event Action<RateLimitRecoveryTransition>? TransitionPublished;

    /// <summary>Invoked once when a terminal action is requested.</summary>
    public event Action<RateLimitTerminalActionRequested>? TerminalActionRequested;

    public RateLimitRecoveryPolicy Policy => _policy;

    public RateLimitRecoveryState State
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _state;
            }
        }
    }

    /// <summary>True while any debt, attempt, or in-progress terminal sequence remains.</summary>
    public bool HasOutstandingWork
    {
        get
        {
            using (_lock.EnterScope())
            {
                // A Normal or Recovering state with no debt and nothing in flight counts as idle.
                // The terminal-requested state still counts as work until a lifecycle action
                // settles it.
                return _debt.Count > 0
                       || _inFlight.Count > 0
                       || _state is RateLimitRecoveryState.Draining
                           or RateLimitRecoveryState.Probing
                           or RateLimitRecoveryState.CoolingDown
                           or RateLimitRecoveryState.TerminalRequested;
            }
        }
    }

    public int EffectiveConcurrency
    {
        get
        {
            using (_lock.EnterScope())
            {
                // Without an active overlay the configured concurrency applies unchanged.
                return _overlayActive ? _effectiveConcurrency : _limits.ConfiguredConcurrency;
            }
        }
    }

    public double? EffectiveRate
    {
        get
        {
            using (_lock.EnterScope())
            {
                // Without an active overlay the configured rate is reported; with one, the ramped
                // rate.
                return _overlayActive ? _effectiveRate : _limits.ConfiguredRate;
            }
        }
    }

    // ================== admission and dispatch ==================

    /// <summary>Atomically decides whether an attempt may start, and records it when allowed.</summary>
    public bool TryAdmit(RateLimitAttemptCandidate candidate, RateLimitAttemptKind kind, [NotNullWhen(true)] out AdmissionLease? lease)
    {
        // The candidate must be non-null for every kind. An unknown kind is simply refused below.
        ArgumentNullException.ThrowIfNull(candidate);
        lease = null;
        List<Action>? events;
        using (_lock.EnterScope())
        {
            if (_disposed)
            {
                return false;
            }

            var now = Now();
            // Budget expiry and elapsed ramp intervals are applied first, so the decision sees
            // current state. An expired budget therefore refuses this attempt.
            ProcessDueLocked(now);

            var admitted = kind switch
            {
                RateLimitAttemptKind.Ordinary => TryAdmitOrdinaryLocked(candidate, now, out lease),
                RateLimitAttemptKind.Retry => TryAdmitRetryLocked(candidate, now, out lease),
                RateLimitAttemptKind.Probe => TryAdmitProbeLocked(candidate, now, out lease),
                _ => false
            };
            // Admission can move the overlay's next start time, so the timer is recomputed before
            // leaving the lock.
            RearmTimerLocked(now);
            events = TakeEventsLocked();
            if (!admitted)
            {
                lease = null;
            }
        }

        // Events are published after the lock is released and in queued order, so handlers run
        // without holding it.
        Dispatch(events);
        return lease is not null;
    }

    /// <summary>True when the key has unresolved retry debt.</summary>
    public bool IsRetryDebt(RateLimitRetryKey key)
    {
        // Presence in the debt map means unresolved, whether or not the entry is dispatched.
        using (_lock.EnterScope())
        {
            return _debt.ContainsKey(key);
        }
    }

    /// <summary>
    /// Unlike TryAdmit, this does not apply due deadlines or ramp ticks first. It reads state as of
    /// the last processing step by another entry point or the timer.
    /// </summary>
    public RateLimitDispatchAdvice NextDispatch()
    {
        using (_lock.EnterScope())
        {
            var now = Now();
            return NextDispatchLocked(now);
        }
    }

    /// <summary>
    /// Returns the current lifecycle signal, which completes at the next change after it has been observed.
    /// </summary>
    public Task WaitForChangeAsync(CancellationToken cancellationToken)
    {
        Task signal;
        using (_lock.EnterScope())
        {
            // Captures the current task and marks it handed out, so the next SignalLocked
            // completes exactly this task.
            signal = _signal.Task;
            _signalObserved = true;
            // Rearming here makes sure time-driven changes, such as an eligible time or a ramp
            // boundary, fire the timer and so reach this waiter.
            RearmTimerLocked(Now());
        }

        // Cancellation only ends this wait. The captured signal is left in place for other
        // waiters.
        return signal.WaitAsync(cancellationToken);
    }

    /// <summary>Waits until <see cref="TryAdmit"/> can admit for this kind, or the campaign stops.</summary>
    public async ValueTask<bool> WaitUntilEligibleAsync(RateLimitAttemptKind kind, CancellationToken cancellationToken)
    {
        // Each pass recomputes advice under the lock. It returns false on Stop, true when the
        // advice matches this kind, and otherwise waits for the next signal. A true result is
        // advisory: TryAdmit can still refuse if another caller takes the slot first.
        while (true)
        {
            Task signal;
            List<Action>? events;
            bool stop;
            bool eligible;
            using (_lock.EnterScope())
            {
                var now = Now();
                ProcessDueLocked(now);
                var advice = NextDispatchLocked(now);
                RearmTimerLocked(now);
                events = TakeEventsLocked();
                stop = advice.Action == RateLimitDispatchAction.Stop;
                // An Ordinary waiter only qualifies when no pending retry is eligible, because
                // retries are advised ahead of ordinary work.
                eligible = IsEligibleFor(kind, advice);
                signal = _signal.Task;
                // The signal is captured and marked under the same lock as the advice. Any later
                // SignalLocked call therefore completes the captured task, so no change between
                // the check and the await is missed.
                _signalObserved = true;
            }

            Dispatch(events);
            if (stop)
            {
                return false;
            }

            if (eligible)
            {
                return true;
            }

            await signal.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    // ================== outcomes ==================

    public RateLimitOutcomeReport ReportOutcome(AdmissionLease lease, RateLimitAttemptOutcome outcome)
    {
        // Both arguments must be non-null even for a lease that has already been reported.
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(outcome);
        List<Action>? events;
        RateLimitOutcomeReport report;
        using (_lock.EnterScope())
        {
            // A lease releases its admission at most once; a second report is ignored.
            if (!_inFlight.Remove(lease.AttemptId))
            {
                return RateLimitOutcomeReport.IgnoredFor(lease.Key);
            }

            var now = Now();
            // Deadlines and ramp ticks are applied before the outcome, so it is classified against
            // the current state and ramp interval.
            ProcessDueLocked(now);
            _lastCompletion = now;

            // Any kind not listed, including Cancelled, takes the cancellation path, which returns
            // debt to pending without counting it.
            report = outcome.Kind switch
            {
                RateLimitAttemptOutcomeKind.Http => OnHttpLocked(lease, outcome, now),
                RateLimitAttemptOutcomeKind.TransportFailure => OnTransportFailureLocked(lease, now),
                RateLimitAttemptOutcomeKind.Abandoned => OnAbandonedLocked(lease, now),
                _ => OnCancelledLocked(lease, now),
            };

            // The outcome may have emptied the in-flight set or completed a stability window, so
            // drain completion and reset are checked after the transition.
            AfterCompletionLocked(now);
            // The in-flight count changed, so waiters blocked on concurrency are woken even if the
            // state did not change.
            SignalLocked();
            events = TakeEventsLocked();
        }

        Dispatch(events);
        return report;
    }

    /// <summary>Releases the admission when no outcome was reported (cancelled before any request ran).</summary>
    public void Release(AdmissionLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        using (_lock.EnterScope())
        {
            // Already reported or never admitted: nothing to release. If a report races in after
            // this check, ReportOutcome's own removal check ignores the duplicate.
            if (!_inFlight.ContainsKey(lease.AttemptId))
            {
                return;
            }
        }

        // Treated as a cancellation, so any debt entry goes back to pending with its attempt count
        // unchanged.
        ReportOutcome(lease, RateLimitAttemptOutcome.Cancelled());
    }

    // ================== lifecycle ==================

    /// <summary>Reports whether the action was accepted (actions after a pause or finish are ignored).</summary>
    public bool NotifyLifecycleAction(RateLimitLifecycleAction action)
    {
        List<Action>? events;
        using (_lock.EnterScope())
        {
            // The first pause or finish wins. Later actions are refused until ManualResume leaves
            // Paused.
            if (_state is RateLimitRecoveryState.Paused or RateLimitRecoveryState.FinishedEarly)
            {
                return false;
            }

            var now = Now();
            // A pending terminal request keeps its own reason code.
            var latchedByTerminalRequest = _state == RateLimitRecoveryState.TerminalRequested;
            // Latching before the state change stops any later RequestTerminalLocked from firing
            // the terminal event.
            _terminalLatched = true;
            var reason = latchedByTerminalRequest
                ? _reasonCode
                : action switch
                {
                    RateLimitLifecycleAction.Pause => "ManualPause",
                    RateLimitLifecycleAction.Finish => "ManualFinish",
                    _ => "ManualCancel",
                };

            // Only Pause maps to Paused. Finish, and any other action such as a cancel, lands in
            // FinishedEarly.
            var state = action == RateLimitLifecycleAction.Pause
                ? RateLimitRecoveryState.Paused
                : RateLimitRecoveryState.FinishedEarly;
            // The overlay is dropped, so reported effective values return to the configured ones.
            // Attempts already in flight are not recalled and still report their outcomes.
            _overlayActive = false;
            SetStateLocked(state, reason, now);
            SignalLocked();
            RearmTimerLocked(now);
            events = TakeEventsLocked();
        }

        Dispatch(events);
        return true;
    }

    /// <summary>Resumes a manually paused session.</summary>
    public bool ManualResume()
    {
        List<Action>? events;
        using (_lock.EnterScope())
        {
            // Only a manual pause can be resumed. A restored Paused state also qualifies.
            if (_state != RateLimitRecoveryState.Paused)
            {
                return false;
            }

            var now = Now();
            _terminalLatched = false;
            _consecutiveRounds = 0;
            // A new generation marks leases issued after the resume apart from earlier ones.
            _generation++;
            _sessionStart = null;
            _budgetDeadline = null;
            _eligibleAt = null;
            _headerDeadline = null;
            _headerBeyondBudget = false;
            _overlayActive = false;
            // Every debt entry, including one whose attempt was in flight at the pause, becomes
            // undispatched and rejoins the age queue.
            ReturnDispatchedToPendingLocked();

            if (_debt.Count > 0)
            {
                _sessionStart = now;
                // A resumed session gets a fresh budget from now, not the remainder of the old
                // one.
                _budgetDeadline = SaturatingAdd(now, _policy.MaxRecovery);
                // Entries without a not-before count as time zero. So if any pending entry has no
                // delay, the eligible time is now.
                _eligibleAt = Max(now, EarliestNotBeforeLocked() ?? now);
                if (_eligibleAt >= _budgetDeadline)
                {
                    // The next eligible time is at or beyond the deadline: the campaign cannot wait.
                    RequestTerminalLocked("NextEligibleBeyondBudget", now);
                }
                else
                {
                    SetStateLocked(RateLimitRecoveryState.CoolingDown, "ManualResume", now);
                }
            }
            else
            {
                // No debt means nothing to probe, so the crawl returns straight to Normal without
                // the ramped overlay.
                SetStateLocked(RateLimitRecoveryState.Normal, "ManualResume", now);
            }

            SignalLocked();
            RearmTimerLocked(now);
            events = TakeEventsLocked();
        }

        Dispatch(events);
        return true;
    }

    /// <summary>Rebuilds state and debt from a checkpoint and current unresolved retry descriptors.</summary>
    public void RestoreFromCheckpoint(
        RateLimitCoordinatorCheckpoint checkpoint,
        IEnumerable<RateLimitRetryDescriptor> unresolved)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentNullException.ThrowIfNull(unresolved);
        List<Action>? events;
        using (_lock.EnterScope())
        {
            // Restoring requires a coordinator that has admitted nothing, holds no debt, is still
            // Normal and is still at generation zero. Otherwise the call throws.
            if (_inFlight.Count > 0 || _debt.Count > 0 || _state != RateLimitRecoveryState.Normal || _generation != 0)
            {
                throw new InvalidOperationException("RestoreFromCheckpoint must be called on a fresh coordinator before any admission.");
            }

            var now = Now();
            // The wall-clock now pairs with the monotonic now, so persisted UTC instants can be
            // turned back into offsets.
            var nowUtc = _time.GetUtcNow();
            RebuildDebtLocked(unresolved, now, nowUtc);

            _generation = checkpoint.Generation;
            _consecutiveRounds = checkpoint.ConsecutiveRounds;
            _rawRateLimitCount = checkpoint.RawRateLimitCount;
            _abandonedByCapCount = checkpoint.AbandonedByCapCount;

            // An unrecognised state string falls back to Normal rather than failing.
            var state = Enum.TryParse<RateLimitRecoveryState>(checkpoint.State, out var parsed)
                ? parsed
                : RateLimitRecoveryState.Normal;

            // Paused and finished states are restored latched; no new round starts from them.
            if (state is RateLimitRecoveryState.Paused or RateLimitRecoveryState.FinishedEarly)
            {
                // Latched so no terminal request fires from a restored pause or finish.
                _terminalLatched = true;
                SetStateLocked(state, "Restored", now);
            }
            else if (_consecutiveRounds > 0 || _debt.Count > 0)
            {
                // An active session: rounds or outstanding debt resume the freeze.
                RestoreActiveSessionLocked(checkpoint, now, nowUtc);
            }
            else
            {
                // No rounds and no debt: nothing from the checkpoint needs resuming beyond the
                // counters.
                SetStateLocked(RateLimitRecoveryState.Normal, "Restored", now);
            }

            SignalLocked();
            RearmTimerLocked(now);
            events = TakeEventsLocked();
        }

        Dispatch(events);
    }

    private void RebuildDebtLocked(IEnumerable<RateLimitRetryDescriptor> unresolved, TimeSpan now, DateTimeOffset nowUtc)
    {
        // Duplicates collapse to one entry per URI.
        foreach (var descriptor in unresolved)
        {
            // Resolved descriptors are skipped, and for a repeated key the first descriptor wins.
            if (descriptor.State == RateLimitRetryState.Resolved || _debt.ContainsKey(descriptor.Key))
            {
                continue;
            }

            // Sequences follow enumeration order, so the age queue keeps the order in which the
            // descriptors were supplied.
            var entry = new RetryEntry(descriptor.Key, descriptor.Uri, ++_nextSequence, descriptor.FirstObservedUtc)
            {
                AttemptCount = descriptor.AttemptCount,
                Internal429Count = descriptor.Internal429Count,
                TransportFailureCount = descriptor.TransportFailureCount,
                NotBeforeUtc = descriptor.NotBeforeUtc,
                NotBefore = descriptor.NotBeforeUtc.HasValue
                    ? Max(now, SaturatingAdd(now, descriptor.NotBeforeUtc.Value - nowUtc))
                    : null,
            };
            // Restored entries start undispatched, so each is both in the debt map and in the
            // pending queue.
            _debt[entry.Key] = entry;
            _pendingByAge.Add(entry);
        }
    }

    /// <summary>
    /// Reconstructs an active session (round in progress or debt outstanding) from its checkpoint.
    /// </summary>
    private void RestoreActiveSessionLocked(RateLimitCoordinatorCheckpoint checkpoint, TimeSpan now, DateTimeOffset nowUtc)
    {
        // The durable UTC anchors map back to monotonic times via their age relative to now.
        if (checkpoint.SessionStartUtc is { } sessionStartUtc)
        {
            // A start 60 s ago in UTC becomes now − 60 s. This offset can be negative, since Now()
            // counts from construction.
            _sessionStart = SaturatingAdd(now, sessionStartUtc - nowUtc);
        }

        // Without a persisted deadline, the budget is recomputed from the restored start, or from
        // now if no start was saved.
        _budgetDeadline = checkpoint.BudgetDeadlineUtc is { } deadlineUtc
            ? SaturatingAdd(now, deadlineUtc - nowUtc)
            : SaturatingAdd(_sessionStart ?? now, _policy.MaxRecovery);

        // The restored deadline has already passed, so the terminal request fires immediately.
        if (_budgetDeadline <= now)
        {
            // The budget has already elapsed: a restart does not gain another budget.
            RequestTerminalLocked("BudgetExpired", now);
            return;
        }

        // The restored cooldown continues from the persisted next eligible time.
        var eligibleAt = checkpoint.NextEligibleUtc is { } eligibleAtUtc
            ? SaturatingAdd(now, eligibleAtUtc - nowUtc)
            : now;

        // Eligibility is the latest of now, the persisted eligible time and the earliest pending
        // not-before.
        _eligibleAt = Max(Max(now, eligibleAt), EarliestNotBeforeLocked() ?? now);
        if (_debt.Count == 0)
        {
            // No debt left: resume with the ramped overlay.
            EnterRecoveringLocked(now, "Restored");
            return;
        }

        if (_eligibleAt >= _budgetDeadline)
        {
            // A probe could not start before the budget runs out.
            RequestTerminalLocked("NextEligibleBeyondBudget", now);
        }
        else
        {
            SetStateLocked(RateLimitRecoveryState.CoolingDown, "Restored", now);
        }
    }

    public RateLimitRecoverySnapshot CreateSnapshot()
    {
        using (_lock.EnterScope())
        {
            return CreateSnapshotLocked(Now());
        }
    }

    public RateLimitCoordinatorCheckpoint CreateCheckpoint()
    {
        using (_lock.EnterScope())
        {
            return CreateCheckpointLocked(Now());
        }
    }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            // A second Dispose returns without touching the timer again.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Disposed outside the lock. A callback that starts after the flag is set sees it and
        // returns.
        _timer.Dispose();
    }

    // ================== admission ==================

    private bool TryAdmitOrdinaryLocked(RateLimitAttemptCandidate candidate, TimeSpan now, out AdmissionLease? lease)
    {
        lease = null;
        // Ordinary work only runs in Normal or Recovering. Every freeze and terminal state refuses
        // it.
        if (_state is not (RateLimitRecoveryState.Normal or RateLimitRecoveryState.Recovering))
        {
            return false;
        }

        // A key with retry debt waits for its retry turn.
        if (_debt.ContainsKey(candidate.Key))
        {
            return false;
        }

        if (!RampAllowsStartLocked(now))
        {
            return false;
        }

        // Ordinary attempts are always attempt number 1. This keeps a first-attempt 429 out of the
        // per-URL cap.
        lease = CreateLeaseLocked(candidate, RateLimitAttemptKind.Ordinary, attemptNumber: 1, now);
        return true;
    }

    private bool TryAdmitRetryLocked(RateLimitAttemptCandidate candidate, TimeSpan now, out AdmissionLease? lease)
    {
        lease = null;
        if (_state is not (RateLimitRecoveryState.Normal or RateLimitRecoveryState.Recovering))
        {
            return false;
        }

        // The entry must exist, not already be in flight, and be past its not-before. Age order is
        // not enforced here, only in the advice.
        if (!_debt.TryGetValue(candidate.Key, out var entry) || entry.Dispatched || !entry.IsEligible(now))
        {
            return false;
        }

        if (!RampAllowsStartLocked(now))
        {
            return false;
        }

        // Dispatching first increments the attempt count, so the lease carries the new attempt
        // number.
        DispatchEntryLocked(entry);
        // The lease uses the URI stored with the debt, not the one on the candidate.
        lease = CreateLeaseLocked(candidate with { Uri = entry.Uri }, RateLimitAttemptKind.Retry, entry.AttemptCount, now);
        return true;
    }

    private bool TryAdmitProbeLocked(RateLimitAttemptCandidate candidate, TimeSpan now, out AdmissionLease? lease)
    {
        lease = null;
        // A probe needs CoolingDown, nothing in flight and a reached eligible time. This makes the
        // probe the only attempt running.
        if (_state != RateLimitRecoveryState.CoolingDown || _inFlight.Count > 0 || _eligibleAt is not { } e || now < e)
        {
            return false;
        }

        if (!_debt.TryGetValue(candidate.Key, out var entry) || entry.Dispatched || !entry.IsEligible(now))
        {
            return false;
        }

        // Each probe starts a new generation.
        _generation++;
        DispatchEntryLocked(entry);
        _probeStartedAt = now;
        // Probing refuses every other admission until this probe reports.
        SetStateLocked(RateLimitRecoveryState.Probing, "Probing", now);
        lease = CreateLeaseLocked(candidate with { Uri = entry.Uri }, RateLimitAttemptKind.Probe, entry.AttemptCount, now);
        return true;
    }

    private bool RampAllowsStartLocked(TimeSpan now)
    {
        if (!_overlayActive)
        {
            return true;
        }

        // Example: with an effective concurrency of 2 and 2 attempts in flight, the start is
        // refused even if the spacing time has passed.
        return _inFlight.Count < _effectiveConcurrency && now >= _nextStartAllowed;
    }

    private AdmissionLease CreateLeaseLocked(
        RateLimitAttemptCandidate candidate,
        RateLimitAttemptKind kind,
        int attemptNumber,
        TimeSpan now)
    {
        var lease = new AdmissionLease(
            Guid.NewGuid(),
            candidate.Key,
            candidate.Uri,
            candidate.IsInternal,
            kind,
            _generation,
            attemptNumber);

        // Registering the lease is what ReportOutcome and Release later remove. A lease missing
        // from the map is treated as already settled.
        _inFlight[lease.AttemptId] = lease;

        if (_overlayActive)
        {
            // Effective rate is the global start cadence: at most one start per 1/_effectiveRate seconds,
            // starts serialised by registering the next start at admission time.
            _nextStartAllowed = SaturatingAdd(now, TimeSpan.FromSeconds(1 / _effectiveRate));
        }

        // Every admission bumps the revision, so snapshots differ even without a state change.
        _revision++;
        return lease;
    }

    private void DispatchEntryLocked(RetryEntry entry)
    {
        entry.Dispatched = true;
        entry.AttemptCount++;
        // Removal finds the entry by its sequence through the age comparer.
        _pendingByAge.Remove(entry);
    }

    private RateLimitDispatchAdvice NextDispatchLocked(TimeSpan now)
    {
        switch (_state)
        {
            // These states stop dispatch entirely; WaitUntilEligibleAsync returns false on Stop.
            case RateLimitRecoveryState.TerminalRequested or RateLimitRecoveryState.Paused or RateLimitRecoveryState.FinishedEarly:
                return new RateLimitDispatchAdvice(RateLimitDispatchAction.Stop);
            // While draining or probing, completions drive progress, so no wait time is given.
            case RateLimitRecoveryState.Draining or RateLimitRecoveryState.Probing:
                return new RateLimitDispatchAdvice(RateLimitDispatchAction.Wait);
            case RateLimitRecoveryState.CoolingDown:
                if (_inFlight.Count == 0 && _eligibleAt is { } eligibleAt && now >= eligibleAt)
                {
                    // Once the cooldown ends, the oldest eligible debt becomes the probe. If every
                    // pending entry is still delayed, the advice waits for the earliest
                    // not-before.
                    return OldestEligibleLocked(now) is { } next
                        ? new RateLimitDispatchAdvice(RateLimitDispatchAction.AdmitProbe, next.ToCandidate())
                        : new RateLimitDispatchAdvice(RateLimitDispatchAction.Wait, WaitFor: WaitForEarliestNotBeforeLocked(now));
                }

                // Before the cooldown ends, the wait is the time left until the eligible time.
                return new RateLimitDispatchAdvice(
                    RateLimitDispatchAction.Wait,
                    WaitFor: _eligibleAt is { } wait ? Max(TimeSpan.Zero, wait - now) : null);
        }

        if (!RampAllowsStartLocked(now))
        {
            // A wait time is given only when spacing is the blocker. A concurrency block returns
            // no time, and the caller waits for a completion signal.
            return new RateLimitDispatchAdvice(
                RateLimitDispatchAction.Wait,
                WaitFor: _overlayActive && now < _nextStartAllowed ? _nextStartAllowed - now : null);
        }

        // In Normal and Recovering an eligible retry is advised ahead of ordinary work. Ordinary
        // work is advised when no retry is eligible yet.
        var entry = OldestEligibleLocked(now);
        return entry is null
            ? new RateLimitDispatchAdvice(RateLimitDispatchAction.AdmitOrdinary)
            : new RateLimitDispatchAdvice(RateLimitDispatchAction.AdmitRetry, entry.ToCandidate());
    }

    private static bool IsEligibleFor(RateLimitAttemptKind kind, RateLimitDispatchAdvice advice) =>
        kind switch
        {
            RateLimitAttemptKind.Ordinary => advice.Action == RateLimitDispatchAction.AdmitOrdinary,
            RateLimitAttemptKind.Retry => advice.Action == RateLimitDispatchAction.AdmitRetry,
            RateLimitAttemptKind.Probe => advice.Action == RateLimitDispatchAction.AdmitProbe,
            _ => false,
        };

    // ================== outcome transitions ==================

    private RateLimitOutcomeReport OnHttpLocked(AdmissionLease lease, RateLimitAttemptOutcome outcome, TimeSpan now)
    {
        // Any non-429 status, and any 429 on an external URL, leaves retry debt and rounds alone
        // except to resolve existing debt.
        if (outcome.StatusCode != 429 || !lease.IsInternal)
        {
            return OnNonRateLimitResponseLocked(lease, outcome, now);
        }

        // Every raw internal 429 is counted, including one then accepted by the per-URL cap.
        _rawRateLimitCount++;
        _revision++;

        // A retry or probe finds its existing entry. A first 429 creates one, marked dispatched
        // with the lease's attempt number.
        var entry = GetOrCreateEntryLocked(lease, now);
        entry.Internal429Count++;

        var header = RetryAfterParser.Parse(outcome.RetryAfterHeaderValues, outcome.ReceiptUtc);
        var headerDeadline = HeaderDeadlineLocked(header, outcome.ReceiptUtc, now);

        // Per-URL cap: a retried URI that reached the configured number of 429s is accepted as
        // URI-terminal instead of adding retry debt. A first attempt is never capped.
        if (lease.AttemptNumber >= 2 && entry.Internal429Count >= _policy.MaxAttemptsPerUrl)
        {
            return OnCapTerminalLocked(lease, entry, header, headerDeadline, now);
        }

        // The URI stays pending with its recorded attempt number; a fresh dispatch is the retry.
        ReturnEntryToPendingLocked(entry);

        if (headerDeadline is { } deadline)
        {
            // Absolute deadline fixed at receipt, so queue/semaphore waiting cannot extend it.
            entry.NotBefore = deadline;
            // The UTC mirror keeps the same remaining delay, so a checkpoint can persist it.
            entry.NotBeforeUtc = _time.GetUtcNow() + (deadline - now);
        }
        else if (header.Kind is RetryAfterKind.BeyondBudget)
        {
            // A delay that reaches the session budget is not applied as a dispatch gate.
            entry.NotBefore = null;
            entry.NotBeforeUtc = null;
        }

        // Round accounting: one round per freeze regardless of how many 429s it produces.
        var openedRound = false;
        // A 429 opens a round only from Normal, Probing or Recovering. One arriving while Draining
        // joins the round already open, and a probe's 429 opens the next round.
        if (_state is RateLimitRecoveryState.Normal or RateLimitRecoveryState.Probing or RateLimitRecoveryState.Recovering)
        {
            openedRound = true;
            StartRoundLocked(now);
        }

        // After StartRoundLocked the state is Draining, so the round-opening 429's own header is
        // collected here too.
        if (_state == RateLimitRecoveryState.Draining)
        {
            if (headerDeadline is { } deadline2)
            {
                _headerDeadline = Max(_headerDeadline ?? deadline2, deadline2);
            }

            if (header.Kind == RetryAfterKind.BeyondBudget)
            {
                _headerBeyondBudget = true;
            }
        }

        _logger.Information(
            "Internal HTTP 429 observed. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} AttemptKind={AttemptKind} OpenedRound={OpenedRound} RetryAfter={RetryAfterKind} InFlight={InFlight} RetryDebt={RetryDebt}",
            _auditId, _generation, _consecutiveRounds, lease.Kind, openedRound, header.Kind, _inFlight.Count, _debt.Count);

        // Configured rounds exhausted: terminate immediately.
        if (openedRound && _consecutiveRounds >= _policy.MaxConsecutiveRounds)
        {
            RequestTerminalLocked("RoundsExhausted", now);
        }

        return Report(RateLimitOutcomeDisposition.PendingRetry, entry);
    }

    /// <summary>
    /// Accepts a 429 as URI-terminal under the per-URL attempt cap and removes the URI's debt.
    /// </summary>
    private RateLimitOutcomeReport OnCapTerminalLocked(
        AdmissionLease lease,
        RetryEntry entry,
        RetryAfterResult header,
        TimeSpan? headerDeadline,
        TimeSpan now)
    {
        _abandonedByCapCount++;
        // The report is built before removal, so it carries the entry's final counts.
        var report = Report(RateLimitOutcomeDisposition.AcceptAsCapTerminal, entry);
        RemoveEntryLocked(entry);

        _logger.Information(
            "HTTP 429 accepted as URI-terminal under the per-URL attempt cap. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} AttemptKind={AttemptKind} Attempts={Attempts} AbandonedByCap={AbandonedByCap}",
            _auditId, _generation, _consecutiveRounds, lease.Kind, entry.AttemptCount, _abandonedByCapCount);

        // A probe whose 429 is cap-accepted ends the isolation freeze and enters Recovering,
        // honouring any Retry-After delay it carried.
        if (_state == RateLimitRecoveryState.Probing)
        {
            // The freeze ends even though the probe was rate limited, because the URI is settled
            // and no debt from it remains.
            EnterRecoveringLocked(now, "ProbeClassified");
            if (header.Kind == RetryAfterKind.BeyondBudget)
            {
                RequestTerminalLocked("RetryAfterBeyondBudget", now);
            }
            else if (headerDeadline is { } beyond && beyond > now)
            {
                // The header delay only raises the floor for the next start.
                _nextStartAllowed = Max(_nextStartAllowed, beyond);
                if (_budgetDeadline is { } b && beyond >= b)
                {
                    // The eligible time is recorded so the terminal snapshot shows when work could
                    // have resumed.
                    _eligibleAt = beyond;
                    RequestTerminalLocked("NextEligibleBeyondBudget", now);
                }
            }
        }
        else if (_state == RateLimitRecoveryState.Recovering)
        {
            // Marks the current ramp interval as unhealthy, so it does not raise concurrency or
            // rate.
            _intervalHad429 = true;
            if (_atTargetSince is not null)
            {
                // atTarget requires no 429 in the current window.
                _atTargetSince = now;
                _windowHad2xx = false;
            }
        }

        return report;
    }

    /// <remarks>
    /// Resolves any retry debt for the key. Only the isolation probe's non-429 outcome
    /// transitions a held freeze out to overlay recovery.
    /// </remarks>
    private RateLimitOutcomeReport OnNonRateLimitResponseLocked(AdmissionLease lease, RateLimitAttemptOutcome outcome, TimeSpan now)
    {
        RateLimitOutcomeReport report;
        // Any non-429 outcome, a 5xx included, resolves the key's debt.
        if (_debt.TryGetValue(lease.Key, out var debtEntry))
        {
            // Recovered within budget: resolved and forgotten.
            report = Report(RateLimitOutcomeDisposition.ProcessNormally, debtEntry);
            RemoveEntryLocked(debtEntry);
        }
        else
        {
            report = ReportFor(RateLimitOutcomeDisposition.ProcessNormally, lease);
        }

        // Captured before a probe can switch the state to Recovering, so the probe's own 2xx does
        // not count toward the first ramp interval.
        var wasRecovering = _state == RateLimitRecoveryState.Recovering;

        if (lease.Kind == RateLimitAttemptKind.Probe && _state == RateLimitRecoveryState.Probing)
        {
            // A probe classified as non-429 (any status). The freeze ends and the ramp starts.
            _logger.Information(
                "Probe classified with a non-429 response; entering Recovering. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} StatusCode={StatusCode}",
                _auditId, _generation, _consecutiveRounds, outcome.StatusCode);
            EnterRecoveringLocked(now, "ProbeClassified");
        }

        // Only internal 2xx responses count as healthy traffic for the ramp and the stability
        // window.
        if (wasRecovering && lease.IsInternal && outcome.StatusCode is >= 200 and <= 299)
        {
            _intervalHad2xx = true;
            if (_atTargetSince is not null)
            {
                _windowHad2xx = true;
            }
        }

        return report;
    }

    /// <summary>
    /// A transport completion is neutral: no HTTP response to interpret, so it never counts as a 429
    /// or opens a round. When the key has retry debt the entry goes back to pending with its attempt
    /// number preserved; without debt the report is purely informational.
    /// </summary>
    private RateLimitOutcomeReport OnTransportFailureLocked(AdmissionLease lease, TimeSpan now)
    {
        // No debt for this key: the failure changes nothing and is only reported.
        if (!_debt.TryGetValue(lease.Key, out var entry))
        {
            return ReportFor(RateLimitOutcomeDisposition.TransportFailure, lease);
        }

        entry.TransportFailureCount++;
        // The attempt count stays as dispatched, so the next try does not reuse its number.
        ReturnEntryToPendingLocked(entry);

        if (lease.Kind == RateLimitAttemptKind.Probe && _state == RateLimitRecoveryState.Probing)
        {
            // A lost probe gives no verdict: the freeze goes back to Draining.
            _logger.Information(
                "Probe had no usable HTTP response; rescheduling after the current fallback delay. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} TransportFailures={TransportFailures}",
                _auditId, _generation, _consecutiveRounds, entry.TransportFailureCount);
            // The probe was the only attempt in flight, so AfterCompletionLocked finishes the
            // drain at once. That computes a new cooldown at the same round count.
            SetStateLocked(RateLimitRecoveryState.Draining, "ProbeTransportFailure", now);
        }

        return Report(RateLimitOutcomeDisposition.TransportFailurePending, entry);
    }

    private RateLimitOutcomeReport OnCancelledLocked(AdmissionLease lease, TimeSpan now)
    {
        if (!_debt.TryGetValue(lease.Key, out var entry))
        {
            return ReportFor(RateLimitOutcomeDisposition.Cancelled, lease);
        }

        // The attempt goes back to its unchanged debt entry without being counted.
        ReturnEntryToPendingLocked(entry);

        if (lease.Kind == RateLimitAttemptKind.Probe && _state == RateLimitRecoveryState.Probing)
        {
            // A cancelled probe gives no verdict, the same as a transport failure.
            SetStateLocked(RateLimitRecoveryState.Draining, "ProbeTransportFailure", now);
        }

        return Report(RateLimitOutcomeDisposition.Cancelled, entry);
    }

    /// <summary>
    /// An attempt abandoned before any request ran: its retry debt is removed.
    /// </summary>
    private RateLimitOutcomeReport OnAbandonedLocked(AdmissionLease lease, TimeSpan now)
    {
        if (!_debt.TryGetValue(lease.Key, out var entry))
        {
            return ReportFor(RateLimitOutcomeDisposition.Abandoned, lease);
        }

        // The report is built before removal, so it still carries the entry's counts.
        var report = Report(RateLimitOutcomeDisposition.Abandoned, entry);
        RemoveEntryLocked(entry);

        _logger.Warning(
            "Retry debt abandoned before any request ran (no journal record). WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} AttemptKind={AttemptKind} RetryDebt={RetryDebt}",
            _auditId, _generation, _consecutiveRounds, lease.Kind, _debt.Count);

        // An abandoned probe: probe again at once if debt remains, otherwise start recovering.
        if (lease.Kind == RateLimitAttemptKind.Probe && _state == RateLimitRecoveryState.Probing)
        {
            // Remaining debt makes the cooldown end now, so the next probe can be admitted
            // immediately.
            if (_debt.Count > 0)
            {
                _eligibleAt = now;
                SetStateLocked(RateLimitRecoveryState.CoolingDown, "ProbeAbandoned", now);
            }
            else
            {
                // No debt remains, so there is nothing to probe, and the overlay ramp begins.
                EnterRecoveringLocked(now, "ProbeAbandoned");
            }
        }

        return report;
    }

    // ================== state helpers ==================

    private void AfterCompletionLocked(TimeSpan now)
    {
        // The last completion of a drain ends it. Attempts admitted before the round still count
        // toward the drain.
        if (_state == RateLimitRecoveryState.Draining && _inFlight.Count == 0)
        {
            CompleteDrainLocked(now);
        }

        // A stability window can complete during the recovery-classifying outcome.
        if (_state == RateLimitRecoveryState.Recovering)
        {
            // An outcome may complete the stability window before any timer fires.
            TryResetLocked(now);
        }

        RearmTimerLocked(now);
    }

    /// <summary>
    /// Ends the drain once nothing is in flight. The shared floor is the initial cooldown doubled for each further
    /// round (capped), raised to the latest Retry-After deadline of the drain, plus jitter from this boundary; the
    /// crawl then cools down until a probe may go. A beyond-budget header or floor requests the terminal action.
    /// </summary>
    private void CompleteDrainLocked(TimeSpan now)
    {
        // A beyond-budget Retry-After seen during the drain stops the campaign without computing a
        // cooldown.
        if (_headerBeyondBudget)
        {
            RequestTerminalLocked("RetryAfterBeyondBudget", now);
            return;
        }

        // Round 1 gives 0 doublings and round 2 gives 1. Rounds beyond 25 reuse the maximum shift.
        var doublings = Math.Clamp(_consecutiveRounds - 1, 0, MaxDoublingExponent);
        // Example: a 10 s initial cooldown becomes 80 s in round 4, and 320 s in round 6 is capped
        // to 300 s.
        var cooldown = TimeSpan.FromTicks(Math.Min(_policy.InitialCooldown.Ticks << doublings, MaxFallbackDelay.Ticks));
        // A Retry-After deadline later than the cooldown raises the floor.
        var floor = Max(SaturatingAdd(now, cooldown), _headerDeadline ?? now);
        // Jitter is added to the floor. Pending not-before delays can only raise the result when
        // every pending entry has one, since undelayed entries count as zero.
        _eligibleAt = Max(SaturatingAdd(floor, _jitter.Sample(MaxJitter)), EarliestNotBeforeLocked() ?? now);

        if (_debt.Count == 0)
        {
            // The round's 429s were all accepted as URI-terminal: nothing to probe, resume with the ramped overlay.
            EnterRecoveringLocked(now, "Recovered");
            return;
        }

        // A probe that could only start at or after the budget deadline ends the campaign now.
        if (_eligibleAt >= _budgetDeadline)
        {
            RequestTerminalLocked("NextEligibleBeyondBudget", now);
            return;
        }

        SetStateLocked(RateLimitRecoveryState.CoolingDown, "CoolingDown", now);
    }

    /// <summary>Starts a new freeze round, counting it and opening the session budget if needed.</summary>
    private void StartRoundLocked(TimeSpan now)
    {
        _consecutiveRounds++;
        // Leases issued before the freeze keep the older generation.
        _generation++;
        _headerDeadline = null;
        _headerBeyondBudget = false;
        _eligibleAt = null;
        // A freeze drops any ramp in progress. The next recovery starts again from concurrency 1.
        _overlayActive = false;

        // The budget opens only on the first round of a session. Later rounds share the same
        // deadline.
        if (_sessionStart is null)
        {
            _sessionStart = now;
            _budgetDeadline = SaturatingAdd(now, _policy.MaxRecovery);
        }

        SetStateLocked(RateLimitRecoveryState.Draining, "RateLimitObserved", now);
    }

    /// <summary>Requests a campaign terminal action exactly once. The caller persists, then stops work.</summary>
    private void RequestTerminalLocked(string reasonCode, TimeSpan now)
    {
        if (_terminalLatched)
        {
            return;
        }

        _terminalLatched = true;
        _overlayActive = false;
        // The state is set before the snapshot, so the event's snapshot shows TerminalRequested
        // with this reason.
        SetStateLocked(RateLimitRecoveryState.TerminalRequested, reasonCode, now);

        var action = _policy.ExhaustionAction;
        var snapshot = CreateSnapshotLocked(now);
        _logger.Warning(
            "Requesting terminal action {TerminalAction} ({ReasonCode}). WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} MaxRounds={MaxRounds} RetryDebt={RetryDebt} InFlight={InFlight}",
            action, reasonCode, _auditId, _generation, _consecutiveRounds, _policy.MaxConsecutiveRounds, _debt.Count, _inFlight.Count);

        // Queued rather than invoked, so the handler runs after the lock is released, in order
        // with the transitions.
        QueueEventLocked(() => TerminalActionRequested?.Invoke(
            new RateLimitTerminalActionRequested(action, reasonCode, snapshot)));
    }

    private void EnterRecoveringLocked(TimeSpan now, string reasonCode)
    {
        _overlayActive = true;
        _effectiveConcurrency = 1;
        // Example: with a ramp target of 4, starts begin at 1 per second. With a target of 0.5
        // they begin at 0.5 per second.
        _effectiveRate = Math.Min(1.0, _limits.RampRateTarget);
        _intervalStart = now;
        _intervalHad2xx = false;
        _intervalHad429 = false;
        _atTargetSince = null;
        _windowHad2xx = false;

        // After a classified probe, the next start is spaced from the probe's own start.
        _nextStartAllowed = reasonCode == "ProbeClassified" && _probeStartedAt is { } probeStarted
            ? Max(now, SaturatingAdd(probeStarted, TimeSpan.FromSeconds(1 / _effectiveRate)))
            : now;
        _probeStartedAt = null;
        _eligibleAt = null;

        SetStateLocked(RateLimitRecoveryState.Recovering, reasonCode, now);
        // With a configured concurrency of 1 and a target of 1 or less, the overlay is already at
        // target and the stability window starts now.
        CheckTargetReachedLocked(now);
    }

    private void CheckTargetReachedLocked(TimeSpan now)
    {
        // Both the concurrency and the rate must reach their targets. The window start is recorded
        // only once until a reset or a 429 moves it.
        if (_atTargetSince is null && _effectiveConcurrency >= _limits.ConfiguredConcurrency && _effectiveRate >= _limits.RampRateTarget)
        {
            _atTargetSince = now;
            _windowHad2xx = false;
        }
    }

    /// <summary>Applies every elapsed ramp interval; healthy intervals raise, 429 or idle intervals stay.</summary>
    private void RampTickLocked(TimeSpan now)
    {
        // The loop catches up every elapsed interval. For example, 12 s after the interval start
        // it processes two intervals, and the second, which had no traffic, leaves values
        // unchanged.
        while (_state == RateLimitRecoveryState.Recovering && now >= _intervalStart + RampInterval)
        {
            if (_intervalHad2xx && !_intervalHad429)
            {
                var beforeConcurrency = _effectiveConcurrency;
                var beforeRate = _effectiveRate;
                // Example with configured concurrency 6: 1 → 2 → 4 → 6. The rate doubles the same
                // way up to the ramp target.
                _effectiveConcurrency = Math.Min(_limits.ConfiguredConcurrency, checked(_effectiveConcurrency * 2));
                _effectiveRate = Math.Min(_limits.RampRateTarget, _effectiveRate * 2);
                if (_effectiveConcurrency != beforeConcurrency || _effectiveRate != beforeRate)
                {
                    _revision++;
                    _logger.Information(
                        "Ramp step. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} EffectiveConcurrency={EffectiveConcurrency} EffectiveRate={EffectiveRate} ConfiguredConcurrency={ConfiguredConcurrency} RateTarget={RateTarget}",
                        _auditId, _generation, _effectiveConcurrency, _effectiveRate, _limits.ConfiguredConcurrency, _limits.RampRateTarget);
                    // A step with no state change still publishes a same-state transition, so
                    // subscribers see the new effective values.
                    QueueTransitionLocked(_state, _state, "RampStep", now);
                }
            }

            _intervalHad2xx = false;
            _intervalHad429 = false;
            _intervalStart += RampInterval;
            // The target check uses the interval boundary, not now, so the stability window is
            // measured from when the step took effect.
            CheckTargetReachedLocked(_intervalStart);
        }
    }

    private void TryResetLocked(TimeSpan now)
    {
        if (_state != RateLimitRecoveryState.Recovering || _atTargetSince is not { } atTarget)
        {
            return;
        }

        // A reset needs 30 s at target, at least one 2xx in that window, and no remaining debt.
        // Example: at target since t = 50, a call at t = 79 waits and one at t = 80 may reset.
        if (now - atTarget < StabilityWindow || !_windowHad2xx || _debt.Count > 0)
        {
            return;
        }

        // The round count and session budget clear, but the raw 429 and cap counters are kept.
        _consecutiveRounds = 0;
        _sessionStart = null;
        _budgetDeadline = null;
        _eligibleAt = null;
        _headerDeadline = null;
        _headerBeyondBudget = false;
        // Dropping the overlay returns effective values to the configured ones.
        _overlayActive = false;
        _atTargetSince = null;
        _logger.Information(
            "Stable recovery; counter reset. WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} RawRateLimitCount={RawRateLimitCount} AbandonedByCap={AbandonedByCap}",
            _auditId, _generation, _rawRateLimitCount, _abandonedByCapCount);
        SetStateLocked(RateLimitRecoveryState.Normal, "Recovered", now);
    }

    // ================== timers and waiting ==================

    private void OnTimer()
    {
        List<Action>? events;
        using (_lock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // The timer does the same due processing as the entry points, so time-driven changes
            // happen even when no caller is active.
            var now = Now();
            ProcessDueLocked(now);
            // Waiters are woken on every tick so they re-evaluate against the new time.
            SignalLocked();
            RearmTimerLocked(now);
            events = TakeEventsLocked();
        }

        Dispatch(events);
    }

    private void ProcessDueLocked(TimeSpan now)
    {
        // The budget applies only while a session is frozen or recovering. Normal, paused and
        // terminal states ignore it.
        if (_state is RateLimitRecoveryState.Draining or RateLimitRecoveryState.CoolingDown
                   or RateLimitRecoveryState.Recovering or RateLimitRecoveryState.Probing
            && _budgetDeadline is { } deadline && now >= deadline)
        {
            RequestTerminalLocked("BudgetExpired", now);
            return;
        }

        // Ramp ticks run before the reset check, so a reset sees the final interval flags.
        if (_state == RateLimitRecoveryState.Recovering)
        {
            RampTickLocked(now);
            TryResetLocked(now);
        }
    }

    private void RearmTimerLocked(TimeSpan now)
    {
        if (_disposed)
        {
            return;
        }

        TimeSpan? due = null;
        // Only future instants are considered, and the earliest one wins.
        void Consider(TimeSpan? candidate)
        {
            if (candidate is { } c && c > now && (due is not { } d || c < d))
            {
                due = c;
            }
        }

        switch (_state)
        {
            // Draining and probing end through completions, so only the budget needs a timer.
            case RateLimitRecoveryState.Draining or RateLimitRecoveryState.Probing:
                Consider(_budgetDeadline);
                break;
            // A cooldown wakes at its eligible time, at the budget, or when a delayed debt entry
            // becomes eligible.
            case RateLimitRecoveryState.CoolingDown:
                Consider(_budgetDeadline);
                Consider(_eligibleAt);
                Consider(EarliestNotBeforeLocked());
                break;
            // Recovering wakes at the next ramp boundary, the end of the stability window, the
            // next permitted start, or the budget.
            case RateLimitRecoveryState.Recovering:
                Consider(_budgetDeadline);
                Consider(_intervalStart + RampInterval);
                if (_atTargetSince is { } target)
                {
                    Consider(target + StabilityWindow);
                }

                // Wake for the next permitted ramp start.
                Consider(_nextStartAllowed);
                break;
        }

        // A MaxValue due time comes from saturated additions and has no real deadline, so it is
        // treated like having none.
        if (due is not { } dueTime || dueTime == TimeSpan.MaxValue)
        {
            // Nothing schedulable: disarm the timer.
            if (_timerArmed)
            {
                _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                _timerArmed = false;
            }

            return;
        }

        var wait = dueTime - now;
        // Instants in the past are excluded above, so this only lifts a sub-millisecond positive
        // wait.
        if (wait < MinimumTimerLead)
        {
            wait = MinimumTimerLead;
        }

        // One-shot: the period stays infinite, and OnTimer rearms it.
        _timer.Change(wait, Timeout.InfiniteTimeSpan);
        _timerArmed = true;
    }

    // ================== debt helpers ==================

    private RetryEntry GetOrCreateEntryLocked(AdmissionLease lease, TimeSpan now)
    {
        if (_debt.TryGetValue(lease.Key, out var existing))
        {
            return existing;
        }

        // Created as dispatched because its lease is in flight. The caller then returns it to
        // pending or removes it.
        var entry = new RetryEntry(lease.Key, lease.Uri, ++_nextSequence, _time.GetUtcNow())
        {
            AttemptCount = lease.AttemptNumber,
            Dispatched = true,
        };
        _debt[lease.Key] = entry;
        return entry;
    }

    private void ReturnEntryToPendingLocked(RetryEntry entry)
    {
        // Already pending: adding again is skipped, so the queue holds each entry once.
        if (!entry.Dispatched)
        {
            return;
        }

        entry.Dispatched = false;
        _pendingByAge.Add(entry);
    }

    /// <summary>Removes an entry from every index.</summary>
    private void RemoveEntryLocked(RetryEntry entry)
    {
        // Both indexes are updated together, so the debt map and the pending queue stay
        // consistent.
        _debt.Remove(entry.Key);
        _pendingByAge.Remove(entry);
        _revision++;
    }

    private void ReturnDispatchedToPendingLocked()
    {
        foreach (var entry in _debt.Values)
        {
            ReturnEntryToPendingLocked(entry);
        }
    }

    private RetryEntry? OldestEligibleLocked(TimeSpan now)
    {
        // Walks in sequence order and returns the first entry past its not-before. Example:
        // sequence 1 delayed 10 s and sequence 2 undelayed gives sequence 2.
        foreach (var entry in _pendingByAge)
        {
            if (entry.IsEligible(now))
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>Earliest not-before instant among pending undispatched entries.</summary>
    private TimeSpan? EarliestNotBeforeLocked()
    {
        TimeSpan? earliest = null;
        foreach (var entry in _pendingByAge)
        {
            // An undelayed entry counts as zero, so the result is at or before now whenever one
            // exists. It is null only when nothing is pending.
            var notBefore = entry.NotBefore ?? TimeSpan.Zero;
            if (earliest is null || notBefore < earliest)
            {
                earliest = notBefore;
            }
        }

        return earliest;
    }

    private TimeSpan? WaitForEarliestNotBeforeLocked(TimeSpan now)
    {
        var earliest = EarliestNotBeforeLocked();
        // An earliest time at or before now needs no wait, so null is returned.
        return earliest is { } e && e > now ? e - now : null;
    }

    /// <summary>
    /// Converts a parsed header to an absolute deadline, subtracting the time elapsed since receipt.
    /// </summary>
    private TimeSpan? HeaderDeadlineLocked(RetryAfterResult header, DateTimeOffset receiptUtc, TimeSpan now)
    {
        // Only a delay result produces a deadline. Other kinds, such as beyond-budget, return null
        // and are handled by their callers.
        if (!header.IsDelay)
        {
            return null;
        }

        // Time already spent since receipt is taken off the delay. A negative age from clock skew
        // counts as zero.
        var age = _time.GetUtcNow() - receiptUtc;
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        var remainingDelay = header.Delay - age;
        // Example: a 30 s Retry-After processed 2 s after receipt gives now + 28 s. A fully
        // elapsed delay gives now.
        return remainingDelay <= TimeSpan.Zero ? now : SaturatingAdd(now, remainingDelay);
    }

    // ================== snapshots and reports ==================

    private static RateLimitOutcomeReport ReportFor(RateLimitOutcomeDisposition disposition, AdmissionLease lease)
    {
        // Without a debt entry, the counts are zero and no timestamps are reported.
        return new RateLimitOutcomeReport(disposition, lease.Key, lease.AttemptNumber, 0, 0, null, null);
    }

    private static RateLimitOutcomeReport Report(RateLimitOutcomeDisposition disposition, RetryEntry entry)
    {
        return new RateLimitOutcomeReport(
            disposition,
            entry.Key,
            entry.AttemptCount,
            entry.Internal429Count,
            entry.TransportFailureCount,
            entry.NotBeforeUtc,
            entry.FirstObservedUtc);
    }

    /// <summary>
    /// Mutable debt record. Sequence, key, URI and first-observed time are fixed, and the counters
    /// and not-before change under the coordinator's lock.
    /// </summary>
    private sealed class RetryEntry(RateLimitRetryKey key, string uri, long sequence, DateTimeOffset firstObservedUtc)
    {
        public RateLimitRetryKey Key { get; } = key;
        public string Uri { get; } = uri;
        public long Sequence { get; } = sequence;
        public DateTimeOffset FirstObservedUtc { get; } = firstObservedUtc;
        public int AttemptCount { get; set; }
        public int Internal429Count { get; set; }
        public int TransportFailureCount { get; set; }
        public TimeSpan? NotBefore { get; set; }
        public DateTimeOffset? NotBeforeUtc { get; set; }
        public bool Dispatched { get; set; }

        /// <summary>
        /// An entry without a not-before is always eligible.
        /// </summary>
        public bool IsEligible(TimeSpan now) => NotBefore is not { } nb || now >= nb;

        /// <summary>
        /// Candidates built from debt are always internal, since debt only arises from internal
        /// 429s.
        /// </summary>
        public RateLimitAttemptCandidate ToCandidate() => new(Key, Uri, IsInternal: true);
    }

    /// <summary>Pending debt is ordered by enqueue time only — never by delay or key.</summary>
    private sealed class RetryEntryAgeComparer : IComparer<RetryEntry>
    {
        public static readonly RetryEntryAgeComparer Instance = new();

        public int Compare(RetryEntry? x, RetryEntry? y)
        {
            // Sequences are unique, so distinct entries never compare equal and the sorted set
            // keeps them all. A null entry compares as sequence 0.
            return (x?.Sequence ?? 0).CompareTo(y?.Sequence ?? 0);
        }
    }

    private TimeSpan? RemainingDelayLocked(TimeSpan now)
    {
        // An eligible time already past reports zero rather than a negative delay.
        return _eligibleAt is { } e ? Max(TimeSpan.Zero, e - now) : null;
    }

    private void SetStateLocked(RateLimitRecoveryState state, string reasonCode, TimeSpan now)
    {
        // The previous state is kept so the published transition shows the edge. The same state
        // can appear on both sides.
        var previous = _state;
        _state = state;
        _reasonCode = reasonCode;
        _revision++;

        _logger.Information(
            "{PreviousState} -> {State} ({ReasonCode}). WebsiteAuditCrawlId={WebsiteAuditCrawlId} Generation={Generation} Round={Round} MaxRounds={MaxRounds} RetryDebt={RetryDebt} InFlight={InFlight} EffectiveConcurrency={EffectiveConcurrency} EffectiveRate={EffectiveRate}",
            previous, state, reasonCode, _auditId, _generation, _consecutiveRounds, _policy.MaxConsecutiveRounds, _debt.Count, _inFlight.Count, _overlayActive ? _effectiveConcurrency : _limits.ConfiguredConcurrency, _overlayActive ? _effectiveRate : _limits.ConfiguredRate);

        // Each state change is published once, carrying the snapshot and checkpoint taken at this
        // moment.
        QueueTransitionLocked(previous, state, reasonCode, now);
    }

    private void QueueTransitionLocked(RateLimitRecoveryState previous, RateLimitRecoveryState state, string reasonCode, TimeSpan now)
    {
        // Both the snapshot and the checkpoint are built under the lock, so subscribers see values
        // as of the transition, not as of publication.
        var transition = new RateLimitRecoveryTransition(
            previous,
            state,
            reasonCode,
            CreateSnapshotLocked(now),
            CreateCheckpointLocked(now));
        QueueEventLocked(() => TransitionPublished?.Invoke(transition));
    }

    private RateLimitRecoverySnapshot CreateSnapshotLocked(TimeSpan now)
    {
        var nowUtc = _time.GetUtcNow();
        var remaining = RemainingDelayLocked(now);

        return new RateLimitRecoverySnapshot
        {
            State = _state.ToString(),
            Generation = _generation,
            Revision = _revision,
            ConsecutiveRounds = _consecutiveRounds,
            MaxRounds = _policy.MaxConsecutiveRounds,
            RawRateLimitCount = _rawRateLimitCount,
            RetryDebtCount = _debt.Count,
            AbandonedByCapCount = _abandonedByCapCount,
            InFlightCount = _inFlight.Count,
            ServerUtc = nowUtc,
            NextEligibleUtc = remaining is { } r ? nowUtc + r : null,
            RemainingDelaySeconds = remaining?.TotalSeconds,
            BudgetRemainingSeconds = _budgetDeadline is { } d ? Max(TimeSpan.Zero, d - now).TotalSeconds : null,
            ExhaustionAction = _policy.ExhaustionAction.ToString(),
            EffectiveConcurrency = _overlayActive ? _effectiveConcurrency : _limits.ConfiguredConcurrency,
            ConfiguredConcurrency = _limits.ConfiguredConcurrency,
            EffectiveRate = _overlayActive ? _effectiveRate : _limits.ConfiguredRate,
            ConfiguredRate = _limits.ConfiguredRate,
            ReasonCode = _reasonCode,
        };
    }

    private RateLimitCoordinatorCheckpoint CreateCheckpointLocked(TimeSpan now)
    {
        var nowUtc = _time.GetUtcNow();
        return new RateLimitCoordinatorCheckpoint(
            State: _state.ToString(),
            Generation: _generation,
            ConsecutiveRounds: _consecutiveRounds,
            SessionStartUtc: _sessionStart is { } s ? nowUtc - (now - s) : null,
            BudgetDeadlineUtc: _budgetDeadline is { } d ? nowUtc + (d - now) : null,
            NextEligibleUtc: _eligibleAt is { } e ? nowUtc + (e - now) : null,
            ReasonCode: _reasonCode,
            RawRateLimitCount: _rawRateLimitCount,
            AbandonedByCapCount: _abandonedByCapCount,
            MaxConsecutiveRounds: _policy.MaxConsecutiveRounds,
            ExhaustionAction: _policy.ExhaustionAction.ToString(),
            InitialCooldownSeconds: (int)_policy.InitialCooldown.TotalSeconds,
            MaxRecoverySeconds: (int)_policy.MaxRecovery.TotalSeconds,
            MaxAttemptsPerUrl: _policy.MaxAttemptsPerUrl);
    }

    // ================== events and signals ==================

    private void SignalLocked()
    {
        // Only a signal that has been handed out is completed and replaced.
        if (!_signalObserved)
        {
            // A signal no one has awaited is left alone, which avoids allocating a new one on
            // every change.
            return;
        }

        _signalObserved = false;
        var previous = _signal;
        _signal = NewSignal();
        // The replacement is installed before completion. Continuations run asynchronously, so
        // awaiters do not resume inline inside the lock.
        previous.TrySetResult();
    }

    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void QueueEventLocked(Action publish)
    {
        (_queuedEvents ??= []).Add(publish);
    }

    private List<Action>? TakeEventsLocked()
    {
        // The list is handed off and the field cleared, so each event is dispatched exactly once.
        var events = _queuedEvents;
        _queuedEvents = null;
        return events;
    }

    private void Dispatch(List<Action>? events)
    {
        if (events is null)
        {
            return;
        }

        // A throwing subscriber is logged and the rest of the events are still published, in
        // order.
        foreach (var publish in events)
        {
            try
            {
                publish();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "A transition subscriber threw. WebsiteAuditCrawlId={WebsiteAuditCrawlId}", _auditId);
            }
        }
    }

    /// <summary>
    /// Monotonic elapsed time since construction, unaffected by wall-clock changes.
    /// </summary>
    private TimeSpan Now() => _time.GetElapsedTime(_originTimestamp);

    private static TimeSpan SaturatingAdd(TimeSpan a, TimeSpan b)
    {
        // Example: TimeSpan.MaxValue − 1 s plus 5 s saturates to MaxValue instead of throwing on
        // overflow.
        if (b > TimeSpan.Zero && a > TimeSpan.MaxValue - b)
        {
            return TimeSpan.MaxValue;
        }

        // The negative case mirrors this and saturates to MinValue.
        if (b < TimeSpan.Zero && a < TimeSpan.MinValue - b)
        {
            return TimeSpan.MinValue;
        }

        return a + b;
    }

    private static TimeSpan SaturatingMultiply(TimeSpan value, double factor)
    {
        // Saturate before converting to a TimeSpan: a factor that overflows a long tick count
        // would otherwise throw OverflowException.
        var ticks = value.Ticks * factor;
        return ticks >= long.MaxValue ? TimeSpan.MaxValue : TimeSpan.FromTicks((long)ticks);
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max) =>
        value < min ? min : value > max ? max : value;
}
