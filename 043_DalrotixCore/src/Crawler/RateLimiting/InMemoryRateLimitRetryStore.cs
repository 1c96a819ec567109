/*
 * Keeps rate-limit retry records and one coordinator checkpoint in memory, guarded by a single
 * lock, and gives each record a Pending, Dispatched, ResultPendingCommit, Resolved lifecycle.
 * UpsertPendingAsync creates or resets records. The TryMark methods all run through
 * TransitionAsync, which applies a change only when the record exists and its predicate accepts
 * the current state and owning attempt id. Readers page unresolved records in sequence order.
 * WriteLog gives an ordered trace of the upserts, checkpoint saves and state or owner changes.
 */
using System.Linq;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Thread-safe in-memory store. <see cref="WriteLog"/> records each state change.
/// </summary>
public sealed class InMemoryRateLimitRetryStore : IRateLimitRetryStore
{
	/// <summary>
	/// Every public member takes this lock for its whole body, so the records, the sequence
	/// counter, the checkpoint and WriteLog change together.
	/// </summary>
	readonly Lock _lock = new();
	readonly Dictionary<RateLimitRetryKey, RateLimitRetryDescriptor> _records = [];

	/// <summary>
	/// Sequence numbers start at 1 and only grow; a key keeps its first number for life.
	/// </summary>
	long _nextSequence;
	/// <summary>
	/// Stays default until SaveCheckpointAsync is first called.
	/// </summary>
	RateLimitCoordinatorCheckpoint _checkpoint;

	public List<string> WriteLog { get; } = [];

	public ValueTask<bool> UpsertPendingAsync(RateLimitRetryDescriptor descriptor, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(descriptor);

		using var holder = _lock.EnterScope();

		// A Resolved record is final: upserting it again returns false and writes no log entry.
		if (_records.TryGetValue(descriptor.Key, out var existing))
		{
			if (existing.State == RateLimitRetryState.Resolved)
			{
				return new ValueTask<bool>(false);
			}

			// Re-upserting keeps the original sequence and FirstObservedUtc but clears AttemptId.
			// A Dispatched attempt loses ownership, so its later owner-checked transitions return
			// false.
			_records[descriptor.Key] = descriptor with
			{
				Sequence = existing.Sequence,
				State = RateLimitRetryState.Pending,
				AttemptId = null,
				FirstObservedUtc = existing.FirstObservedUtc,
			};
		}
		else
		{
			_records[descriptor.Key] = descriptor with
			{
				Sequence = ++_nextSequence,
				State = RateLimitRetryState.Pending,
				AttemptId = null,
			};
		}

		WriteLog.Add($"UpsertPending {descriptor.Key} attempts={descriptor.AttemptCount} 429s={descriptor.Internal429Count}");
		return new ValueTask<bool>(true);
	}

	/// <summary>
	/// Pending is taken by any attempt id. Dispatched again is accepted only for the same id, so a
	/// repeated call succeeds without a new log line. AttemptCount never decreases: with a stored
	/// count of 3, attemptNumber 2 keeps 3.
	/// </summary>
	public ValueTask<bool> TryMarkDispatchedAsync(RateLimitRetryKey key, Guid attemptId, int attemptNumber, CancellationToken cancellationToken) =>
		TransitionAsync(key, attemptId, RateLimitRetryState.Dispatched,
			r => r.State == RateLimitRetryState.Pending || (r.State == RateLimitRetryState.Dispatched && r.AttemptId is { } id && id == attemptId),
			r => r with { State = RateLimitRetryState.Dispatched, AttemptId = attemptId, AttemptCount = Math.Max(r.AttemptCount, attemptNumber) });

	/// <summary>
	/// Returns a Dispatched record to Pending only for its owning attempt, releasing ownership; an
	/// unowned Pending record also passes.
	/// </summary>
	public ValueTask<bool> TryMarkPendingAsync(RateLimitRetryKey key, Guid attemptId, CancellationToken cancellationToken) =>
		TransitionAsync(key, attemptId, RateLimitRetryState.Pending,
			r => (r.State == RateLimitRetryState.Dispatched && r.AttemptId is { } id && id == attemptId) ||
				 (r.State is RateLimitRetryState.Pending && r.AttemptId is null),
			r => r with { State = RateLimitRetryState.Pending, AttemptId = null });

	/// <summary>
	/// Repeating this call from the owner is accepted and overwrites LastResponseSummary.
	/// </summary>
	public ValueTask<bool> TryMarkResultPendingCommitAsync(RateLimitRetryKey key, Guid attemptId, string lastResponseSummary, CancellationToken cancellationToken) =>
		TransitionAsync(key, attemptId, RateLimitRetryState.ResultPendingCommit,
			r => r.AttemptId is { } id && id == attemptId && r.State is RateLimitRetryState.Dispatched or RateLimitRetryState.ResultPendingCommit,
			r => r with { State = RateLimitRetryState.ResultPendingCommit, LastResponseSummary = lastResponseSummary });

	/// <summary>
	/// Resolved is reachable only from ResultPendingCommit (or again from Resolved), and only by the attempt
	/// id that owns the record.
	/// </summary>
	public ValueTask<bool> TryMarkResolvedAsync(RateLimitRetryKey key, Guid attemptId, CancellationToken cancellationToken) =>
		TransitionAsync(key, attemptId, RateLimitRetryState.Resolved,
			r => r.AttemptId is { } id && id == attemptId && r.State is RateLimitRetryState.ResultPendingCommit or RateLimitRetryState.Resolved,
			r => r with { State = RateLimitRetryState.Resolved });

	public ValueTask<RateLimitRetryDescriptor> GetAsync(RateLimitRetryKey key, CancellationToken cancellationToken)
	{
		using var holder = _lock.EnterScope();
		// Returns default when the key has no record.
		return new ValueTask<RateLimitRetryDescriptor>(_records.GetValueOrDefault(key));
	}

	public ValueTask<IReadOnlyList<RateLimitRetryDescriptor>> ListUnresolvedAsync(long afterSequence, int maxCount, CancellationToken cancellationToken)
	{
		using var holder = _lock.EnterScope();

		// afterSequence works as a paging cursor. With unresolved sequences 1, 2 and 3,
		// afterSequence 1 and maxCount 1 return only sequence 2.
		var items = _records.Values
			.Where(r => r.State != RateLimitRetryState.Resolved && r.Sequence > afterSequence)
			.OrderBy(r => r.Sequence)
			.Take(maxCount)
			.ToList();

		return new ValueTask<IReadOnlyList<RateLimitRetryDescriptor>>(items);
	}

	public ValueTask<int> CountUnresolvedAsync(CancellationToken cancellationToken)
	{
		using var holder = _lock.EnterScope();
		return new ValueTask<int>(_records.Values.Count(r => r.State != RateLimitRetryState.Resolved));
	}

	public ValueTask SaveCheckpointAsync(RateLimitCoordinatorCheckpoint checkpoint, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(checkpoint);
		using (_lock.EnterScope())
		{
			_checkpoint = checkpoint;
			WriteLog.Add($"Checkpoint state={checkpoint.State} gen={checkpoint.Generation} rounds={checkpoint.ConsecutiveRounds}");
		}

		return ValueTask.CompletedTask;
	}

	public ValueTask<RateLimitCoordinatorCheckpoint> LoadCheckpointAsync(CancellationToken cancellationToken)
	{
		using var holder = _lock.EnterScope();
		return new ValueTask<RateLimitCoordinatorCheckpoint>(_checkpoint);
	}

	ValueTask<bool> TransitionAsync(RateLimitRetryKey key, Guid attemptId, RateLimitRetryState target, Func<RateLimitRetryDescriptor, bool> allowed, Func<RateLimitRetryDescriptor, RateLimitRetryDescriptor> apply)
	{
		using var holder = _lock.EnterScope();

		// A missing key and a rejected predicate both give false with no change and no log entry.
		if (!_records.TryGetValue(key, out var existing) || !allowed(existing))
		{
			return new ValueTask<bool>(false);
		}

		// Repeats that leave the state and owner as they were are not logged.
		if (existing.State != target || existing.AttemptId != attemptId)
		{
			WriteLog.Add($"{target} {key} attempt={attemptId:N}");
		}

		// The predicate and apply both run under the lock, so no other call can change the record
		// between the check and the write.
		_records[key] = apply(existing);
		return new ValueTask<bool>(true);
	}
}
