namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Persistence contract for durable 429-retry records. Implementations must be
/// safe to call from the crawl coordinator thread; the SQLite implementation
/// owns its own synchronisation and connection lifecycle.
/// </summary>
public interface IRateLimitRetryStore
{
	/// <summary>
	/// Inserts a new Pending record for the descriptor's key, or no-ops if a record with the same key already exists. Used by the classifier when a 429 is first observed.
	/// </summary>
	/// <returns>True if a new row was inserted; false if the key already existed (no mutation).</returns>
	ValueTask<bool> UpsertPendingAsync(RateLimitRetryDescriptor descriptor, CancellationToken cancellationToken);

	/// <summary>
	/// Transitions a record from Pending, or from Dispatched by the same attempt, to Dispatched and stamps the attempt id + attempt number. No-op if the key is absent, dispatched by another attempt, ResultPendingCommit (its result is being committed) or Resolved (terminal).
	/// </summary>
	/// <returns>True if a row was mutated; false if the key is absent, dispatched by another attempt, ResultPendingCommit or Resolved.</returns>
	ValueTask<bool> TryMarkDispatchedAsync(RateLimitRetryKey key, Guid attemptId, int attemptNumber, CancellationToken cancellationToken);

	/// <summary>
	/// Returns a pre-commit attempt to Pending, clearing the attempt link. No-op if the key is absent or already Resolved (terminal).
	/// </summary>
	/// <returns>True if a row was mutated; false if the key is absent or Resolved.</returns>
	ValueTask<bool> TryMarkPendingAsync(RateLimitRetryKey key, Guid attemptId, CancellationToken cancellationToken);

	/// <summary>
	/// Transitions a record from Dispatched to ResultPendingCommit, making post-response result commit visible as non-terminal retry state.
	/// </summary>
	/// <returns>True if a row was mutated; false if the key is absent, the attempt is stale, or the row is Resolved.</returns>
	ValueTask<bool> TryMarkResultPendingCommitAsync(RateLimitRetryKey key, Guid attemptId, string? lastResponseSummary, CancellationToken cancellationToken);

	/// <summary>
	/// Terminal Resolved transition. The record stays in place for post-audit
	/// outcome-log rendering. No-op if the key is absent.
	/// </summary>
	/// <returns>True if a row was mutated; false if the key is absent.</returns>
	ValueTask<bool> TryMarkResolvedAsync(RateLimitRetryKey key, Guid attemptId, CancellationToken cancellationToken);

	/// <summary>
	/// Returns the record for the given key, or null if none exists. Used by the recovery path on resume to retrieve the suspended original page.
	/// </summary>
	ValueTask<RateLimitRetryDescriptor?> GetAsync(RateLimitRetryKey key, CancellationToken cancellationToken);

	/// <summary>
	/// Returns non-Resolved records after <paramref name="afterSequence"/> in insert order, capped at <paramref name="maxCount"/>. Used by bounded streaming paths.
	/// </summary>
	ValueTask<IReadOnlyList<RateLimitRetryDescriptor>> ListUnresolvedAsync(long afterSequence, int maxCount, CancellationToken cancellationToken);

	/// <summary>
	/// Returns the count of non-Resolved records. Drives the "pending retries" surfacing in metadata totals.
	/// </summary>
	ValueTask<int> CountUnresolvedAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Persists the singleton coordinator checkpoint (cooldown boundary, ramp slot, and recovery state) so audit resume can restore the cooldown closure and round identifiers across process restarts.
	/// </summary>
	ValueTask SaveCheckpointAsync(RateLimitCoordinatorCheckpoint checkpoint, CancellationToken cancellationToken);

	/// <summary>
	/// Returns the persisted coordinator checkpoint, or a Normal-state default
	/// when no checkpoint exists yet.
	/// </summary>
	ValueTask<RateLimitCoordinatorCheckpoint> LoadCheckpointAsync(CancellationToken cancellationToken);
}
