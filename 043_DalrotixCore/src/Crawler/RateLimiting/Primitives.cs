using Dalrotix.Core.Crawler.RateLimiting.Persistence;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// How this page entered the crawl. Integer values are persisted in descriptors.
/// </summary>
public enum RateLimitAttemptKind
{
	/// <summary>
	/// These integers are persisted in descriptors, so append new kinds and never renumber.
	/// </summary>
	Ordinary = 0,
	Retry = 1,
	Probe = 2
}

/// <summary>
/// Durable state of a rate-limit retry journal entry.
/// </summary>
public enum RateLimitRetryState
{
	/// <summary>No attempt owns this key; waiting to be claimed.</summary>
	Pending = 0,

	/// <summary>One attempt owns the key and may be waiting on admission or in flight.</summary>
	Dispatched = 1,

	/// <summary>A task already committed a response and is converting it to a normal result.</summary>
	ResultPendingCommit = 2,

	/// <summary>Terminal: owned by a normal or persisted-terminal outcome.</summary>
	Resolved = 3
}

/// <summary>
/// User-visible work state and reason for a terminally deferred rate-limit row.
/// </summary>
public enum RateLimitAttemptWorkState
{
	/// <summary>Still unresolved with no rate-limit admission decision.</summary>
	Waiting = 0,

	/// <summary>Was in an attempt that completed before pause or shutdown.</summary>
	Retrying = 1,

	/// <summary>Mid-chain or round-boundary stall after the audit finished or was cancelled.</summary>
	NotRetried = 2,

	/// <summary>Skipped on round-two entry because persisted RateLimit429Count reached the cap.</summary>
	CapTerminal = 3
}

/// <summary>
/// Rate-limit recovery lifecycle state. Roles reported as constants on the
/// throttle interface. Pause semantics: Paused and FinishedEarly are sticky
/// once resume settles, so any late outcomes can be classified.
/// </summary>
public enum RateLimitRecoveryState
{
	/// <summary>Steady fast crawl with no 429 stream.</summary>
	Normal = 0,

	/// <summary>First 429 seen in a streak; the detecting attempt may finish.</summary>
	Draining = 1,

	/// <summary>Shared floor armed; jitter from the new admission boundary.</summary>
	CoolingDown = 2,

	/// <summary>Cautious post-cooldown admission; valid успех ends this round.</summary>
	Probing = 3,

	/// <summary>Stepped recovery before depth can resume.</summary>
	Recovering = 4,

	/// <summary>Exhausted round two or horizon; retry-eligible rows stop.</summary>
	TerminalRequested = 5,

	/// <summary>Operator pause or shutdown preservation.</summary>
	Paused = 6,

	/// <summary>Operator finish drain; stop all work and rows.</summary>
	FinishedEarly = 7
}

/// <summary>
/// Runner-authored action vocabulary for the coordinator loop.
/// </summary>
public enum RateLimitDispatchAction
{
	/// <summary>
	/// AdmitOrdinary, AdmitRetry and AdmitProbe mirror RateLimitAttemptKind by name and value, 0, 1
	/// and 2; Wait and Stop admit nothing.
	/// </summary>
	AdmitOrdinary = 0,
	AdmitRetry = 1,
	AdmitProbe = 2,
	Wait = 3,
	Stop = 4
}

/// <summary>
/// Lifecycle control action.
/// </summary>
public enum RateLimitLifecycleAction
{
	/// <summary>
	/// Each action has a matching reason code: ManualPause, ManualFinish or ManualCancel.
	/// </summary>
	Pause = 0,
	Finish = 1,
	Cancel = 2
}

/// <summary>
/// How an attempt ended from the runner's perspective.
/// </summary>
public enum RateLimitAttemptOutcomeKind
{
	/// <summary>
	/// Http is zero, so a default outcome reads as an HTTP response.
	/// </summary>
	Http = 0,
	TransportFailure = 1,
	Cancelled = 2,
	Abandoned = 3
}

/// <summary>
/// Stable disposition from normalized response facts, recovery role, boundary
/// membership, pause state, and retry ownership. Grading reason codes do not
/// decide this vocabulary.
/// </summary>
public enum RateLimitOutcomeDisposition
{
	/// <summary>
	/// Cancelled and Abandoned here are 6 and 7, but 2 and 3 in RateLimitAttemptOutcomeKind, so
	/// convert between the two by name and never by casting.
	/// </summary>
	Ignored = 0,
	PendingRetry = 1,
	ProcessNormally = 2,
	AcceptAsCapTerminal = 3,
	TransportFailurePending = 4,
	TransportFailure = 5,
	Cancelled = 6,
	Abandoned = 7
}

/// <summary>
/// Classification of a parsed Retry-After value.
/// </summary>
public enum RetryAfterKind
{
	/// <summary>
	/// Invalid is zero, so an unparsed Retry-After defaults to Invalid.
	/// </summary>
	Invalid = 0,
	Delay = 1,
	/// <summary>
	/// Pairs with the RetryAfterBeyondBudget reason code.
	/// </summary>
	BeyondBudget = 2
}

/// <summary>
/// Reason codes recorded with rate-limit state transitions.
/// </summary>
public static class RateLimitReasonCodes
{
	/// <summary>
	/// Each value equals its member name, so nameof and the constant agree; renaming one without
	/// the other breaks comparisons with stored strings.
	/// </summary>
	public const string None = "None";
	public const string RateLimitObserved = "RateLimitObserved";
	public const string CoolingDown = "CoolingDown";
	public const string Probing = "Probing";
	public const string ProbeClassified = "ProbeClassified";
	public const string ProbeTransportFailure = "ProbeTransportFailure";
	public const string ProbeAbandoned = "ProbeAbandoned";
	public const string RampStep = "RampStep";
	public const string Recovered = "Recovered";
	public const string RoundsExhausted = "RoundsExhausted";
	public const string BudgetExpired = "BudgetExpired";
	public const string NextEligibleBeyondBudget = "NextEligibleBeyondBudget";
	public const string RetryAfterBeyondBudget = "RetryAfterBeyondBudget";
	public const string ManualPause = "ManualPause";
	public const string ManualFinish = "ManualFinish";
	public const string ManualCancel = "ManualCancel";
	public const string ManualResume = "ManualResume";
	public const string Restored = "Restored";
}

/// <summary>
/// Exhausted-state reasons persisted on exhausted retry journal rows and mapped on the audit-status DTO. A single source so the
/// classifications stay consistent across both rewrite sites and the controller.
/// </summary>
public static class RateLimitRowReasons
{
	/// <summary>
	/// These are display text with em dashes rather than names, so compare only against these
	/// constants.
	/// </summary>
	public const string AuditPaused = "Audit paused — rate limit";
	public const string AuditFinished = "Not retried — audit finished";
	public const string AttemptCapReached = "Not retried — rate limit attempt cap reached";
}
