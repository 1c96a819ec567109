using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;

namespace Dalrotix.Core.Crawler.RateLimiting.Integration;

/// <summary>
/// Scheduler admission methods needed by the runner without exposing coordinator
/// synchronisation internals or serializing continuation-owned processing.
/// </summary>
public interface ICrawlAdmissionGate
{
	/// <summary>True while awaiting work needs continuation after zero inflight.</summary>
	bool HasOutstandingWork { get; }

	/// <summary>
	/// Gives the next action for the coordinator loop; see RateLimitDispatchAction.
	/// </summary>
	RateLimitDispatchAdvice NextDispatch();

	Task WaitForChangeAsync(CancellationToken cancellationToken);

	ValueTask<bool> WaitUntilEligibleAsync(RateLimitAttemptKind kind, CancellationToken cancellationToken);

	/// <summary>
	/// A lease from a successful TryAdmit is handed back through Release, with the cancelled flag
	/// set as the attempt ended.
	/// </summary>
	bool TryAdmit(PageToCrawl page, RateLimitAttemptKind kind, out AdmissionLease lease);

	void Release(AdmissionLease lease, bool cancelled);

	bool OwnsRetry(PageToCrawl page);

	PageToCrawl CreateRetryPage(RateLimitAttemptCandidate candidate);

	/// <summary>Marks a stale claimed retry as no-result-resolved.</summary>
	void AbandonStaleRetry(RateLimitAttemptCandidate candidate, RateLimitAttemptKind kind);
}

/// <summary>
/// PendingRetry matches RateLimitOutcomeDisposition (1), but ProcessNormally does not (0 here, 2
/// there), so convert by name.
/// </summary>
public enum RateLimitAttemptResolution
{
	ProcessNormally = 0,
	PendingRetry = 1
}
