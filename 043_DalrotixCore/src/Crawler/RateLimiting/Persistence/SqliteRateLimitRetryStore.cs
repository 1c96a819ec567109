/*
 * Persists retry rows keyed by URL hash and stage, plus a single recovery checkpoint row, in the
 * audit SQLite database. Each retry row moves through numeric states 0 to 3 by guarded UPDATEs
 * whose WHERE clauses act as compare-and-set checks on state and attempt id. Every write goes
 * through Write, which verifies the schema once and runs the work as a command on the shared
 * database session, throwing when it does not commit. Every read goes through Read, which opens
 * its own short-lived connection from the session's connection string. Timestamps are stored as
 * round-trip UTC strings and attempt ids as 32 hex digits, and unresolved rows are paged by
 * ascending Id.
 */
using System.Data;
using System.Globalization;

using Serilog;

using Dapper;

using Microsoft.Data.Sqlite;

using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.RateLimiting.Detection;
using Dalrotix.Core.Crawler.RateLimiting.Integration;
using Dalrotix.Core.WebsiteAuditor.RateLimiting;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler.RateLimiting.Persistence;

/// <summary>
/// SQLite implementation of the durable retry ledger and single recovery checkpoint over the
/// active audit database structure.
/// </summary>
/// <remarks>
/// <para>
/// Fails closed: every operation runs a schema probe first and throws <see cref="RateLimitJournalException"/>
/// when the structure is missing rather than treating the absent table as an empty, completed
/// debt. A command that does not commit never reports success.
/// </para>
/// </remarks>
public sealed class SqliteRateLimitRetryStore : IRateLimitRetryJournal, IRateLimitRetryStore
{
    /// <summary>
    /// Maximum number of URL hashes passed in one statement, keeping every statement under
    /// SQLite's bound-parameter limit.
    /// </summary>
    public const int HashChunkSize = 250;

    /// <summary>Default page size for enumerating the journal.</summary>
    public const int DefaultBatchSize = 1000;

    /// <summary>
    /// Explicit column list shared by the single-row and paged SELECTs, so Dapper maps exactly
    /// these columns onto RateLimitRetry; a column not listed here is never read into the row.
    /// </summary>
    private const string RetryColumns = "Id, UrlHash, Stage, Url, Source, ParentUrl, CrawlDepth, IsRoot, IsInternal, " +
        "RedirectChainSummary, State, AttemptId, AttemptCount, RateLimit429Count, TransportFailureCount, " +
        "LastResponseSummary, NotBeforeUtc, FirstObservedUtc, UpdatedUtc, Generation, Disposition";

    /// <summary>
    /// Inserts a fresh row in state 0 with no attempt id and disposition 0, or on a (UrlHash,
    /// Stage) clash overwrites the descriptor fields and resets state and attempt id.
    /// FirstObservedUtc and Disposition are left out of the update set, so the first sighting and
    /// any disposition survive repeated upserts. The trailing WHERE turns the update into a no-op
    /// for a state-3 row, and UpsertPendingAsync then sees zero affected rows.
    /// </summary>
    private const string UpsertPendingSql =
        "INSERT INTO RateLimitRetry\r\n    " +
        "(UrlHash, Stage, Url, Source, ParentUrl, CrawlDepth, IsRoot, IsInternal, RedirectChainSummary, State, AttemptId,\r\n" +
        "     AttemptCount, RateLimit429Count, TransportFailureCount, LastResponseSummary, NotBeforeUtc, FirstObservedUtc,\r\n" +
        "     UpdatedUtc, Generation, Disposition)\r\n" +
        "VALUES\r\n" +
        "    (@UrlHash, @Stage, @Url, @Source, @ParentUrl, @CrawlDepth, @IsRoot, @IsInternal, @RedirectChainSummary, 0, NULL,\r\n" +
        "     @AttemptCount, @RateLimit429Count, @TransportFailureCount, @LastResponseSummary, @NotBeforeUtc, @FirstObservedUtc,\r\n" +
        "     @UpdatedUtc, @Generation, 0)\r\n" +
        "ON CONFLICT(UrlHash, Stage) DO UPDATE SET\r\n" +
        "    Url = excluded.Url,\r\n" +
        "    Source = excluded.Source,\r\n" +
        "    ParentUrl = excluded.ParentUrl,\r\n" +
        "    CrawlDepth = excluded.CrawlDepth,\r\n" +
        "    IsRoot = excluded.IsRoot,\r\n" +
        "    IsInternal = excluded.IsInternal,\r\n" +
        "    RedirectChainSummary = excluded.RedirectChainSummary,\r\n" +
        "    State = 0,\r\n" +
        "    AttemptId = NULL,\r\n" +
        "    AttemptCount = excluded.AttemptCount,\r\n" +
        "    RateLimit429Count = excluded.RateLimit429Count,\r\n" +
        "    TransportFailureCount = excluded.TransportFailureCount,\r\n" +
        "    LastResponseSummary = excluded.LastResponseSummary,\r\n" +
        "    NotBeforeUtc = excluded.NotBeforeUtc,\r\n" +
        "    UpdatedUtc = excluded.UpdatedUtc,\r\n" +
        "    Generation = excluded.Generation\r\n" +
        // Never rewind a row that is already resolved.
        "WHERE RateLimitRetry.State <> 3" ;

    /// <summary>
    /// Moves a row to state 1 for the given attempt, either from state 0 or again for the same
    /// attempt already in state 1, so a repeated dispatch still succeeds. A row held by another
    /// attempt, or in state 2 or 3, is untouched. MAX stops AttemptCount going backwards: a stored
    /// 3 with attempt number 2 stays 3.
    /// </summary>
    private const string MarkDispatchedSql =
        "UPDATE RateLimitRetry\r\n" +
        "SET State = 1, AttemptId = @AttemptId, AttemptCount = MAX(AttemptCount, @AttemptNumber), UpdatedUtc = @UpdatedUtc\r\n" +
        "WHERE UrlHash = @UrlHash AND Stage = @Stage\r\n" +
        "  AND (State = 0 OR (State = 1 AND AttemptId = @AttemptId))";

    /// <summary>
    /// Returns a row to state 0 only when the caller's attempt owns it in state 1, or when it is
    /// already pending with no owner, so a repeated call still reports success.
    /// </summary>
    private const string MarkPendingSql =
        "UPDATE RateLimitRetry\r\n" +
        "SET State = 0, AttemptId = NULL, UpdatedUtc = @UpdatedUtc\r\n" +
        "WHERE UrlHash = @UrlHash AND Stage = @Stage\r\n" +
        "  AND ((State = 1 AND AttemptId = @AttemptId) OR (State = 0 AND AttemptId IS NULL))";

    /// <summary>
    /// Moves the owning attempt's row to state 2 and stores the summary; state 2 is accepted as
    /// well, so a repeated report for the same attempt still counts as applied.
    /// </summary>
    private const string MarkResultPendingCommitSql =
        "UPDATE RateLimitRetry\r\n" +
        "SET State = 2, LastResponseSummary = @LastResponseSummary, UpdatedUtc = @UpdatedUtc\r\n" +
        // Stale terminal-result reports (a requeued owner draining) must not complete a newer
        // live attempt's debt.
        "WHERE UrlHash = @UrlHash AND Stage = @Stage AND AttemptId = @AttemptId AND State IN (1, 2)" ;

    /// <summary>
    /// Completes the owning attempt's row only from state 2 (or repeats on state 3), so a result
    /// must have been recorded first. The CASE writes disposition 1 only when none is set, keeping
    /// any disposition chosen earlier.
    /// </summary>
    private const string MarkResolvedSql =
        "UPDATE RateLimitRetry\r\n" +
        "SET State = 3, Disposition = CASE WHEN Disposition = 0 THEN 1 ELSE Disposition END, UpdatedUtc = @UpdatedUtc\r\n" +
        "WHERE UrlHash = @UrlHash AND Stage = @Stage AND AttemptId = @AttemptId AND State IN (2, 3)";

    /// <summary>
    /// Resolves any unresolved row regardless of owner. Null counter parameters make COALESCE keep
    /// the stored values; a supplied attempt count still cannot lower the stored one because of
    /// MAX, while a supplied 429 count replaces it outright.
    /// </summary>
    private const string ResolveWithDispositionSql =
        "UPDATE RateLimitRetry\r\n" +
        "SET State = 3, Disposition = @Disposition, UpdatedUtc = @UpdatedUtc,\r\n" +
        "    AttemptCount = MAX(AttemptCount, COALESCE(@AttemptCount, AttemptCount)),\r\n" +
        "    RateLimit429Count = COALESCE(@RateLimit429Count, RateLimit429Count)\r\n" +
        "WHERE UrlHash = @UrlHash AND Stage = @Stage AND State <> 3";

    /// <summary>
    /// Rows already in state 3 keep their earlier disposition and timestamp.
    /// </summary>
    private const string ResolveAllSql =
        "UPDATE RateLimitRetry\r\n" +
        "SET State = 3, Disposition = @Disposition, UpdatedUtc = @UpdatedUtc\r\n" +
        "WHERE State <> 3";

    /// <summary>
    /// Id is pinned to 1, so the table holds at most one checkpoint and each save replaces every
    /// column of it.
    /// </summary>
    private const string SaveCheckpointSql =
        "INSERT INTO RateLimitRecoveryCheckpoint\r\n" +
        "    (Id, State, Generation, ConsecutiveRounds, SessionStartUtc, BudgetDeadlineUtc, NextEligibleUtc, ReasonCode,\r\n" +
        "     RawRateLimitCount, AbandonedByCapCount, MaxConsecutiveRounds, ExhaustionAction, InitialCooldownSeconds,\r\n" +
        "     MaxRecoverySeconds, MaxAttemptsPerUrl, SchemaVersion, LastTransitionUtc)\r\n" +
        "VALUES\r\n" +
        "    (1, @State, @Generation, @ConsecutiveRounds, @SessionStartUtc, @BudgetDeadlineUtc, @NextEligibleUtc, @ReasonCode,\r\n" +
        "     @RawRateLimitCount, @AbandonedByCapCount, @MaxConsecutiveRounds, @ExhaustionAction, @InitialCooldownSeconds,\r\n" +
        "     @MaxRecoverySeconds, @MaxAttemptsPerUrl, @SchemaVersion, @LastTransitionUtc)\r\n" +
        "ON CONFLICT(Id) DO UPDATE SET\r\n" +
        "    State = excluded.State,\r\n" +
        "    Generation = excluded.Generation,\r\n" +
        "    ConsecutiveRounds = excluded.ConsecutiveRounds,\r\n" +
        "    SessionStartUtc = excluded.SessionStartUtc,\r\n" +
        "    BudgetDeadlineUtc = excluded.BudgetDeadlineUtc,\r\n" +
        "    NextEligibleUtc = excluded.NextEligibleUtc,\r\n" +
        "    ReasonCode = excluded.ReasonCode,\r\n" +
        "    RawRateLimitCount = excluded.RawRateLimitCount,\r\n" +
        "    AbandonedByCapCount = excluded.AbandonedByCapCount,\r\n" +
        "    MaxConsecutiveRounds = excluded.MaxConsecutiveRounds,\r\n" +
        "    ExhaustionAction = excluded.ExhaustionAction,\r\n" +
        "    InitialCooldownSeconds = excluded.InitialCooldownSeconds,\r\n" +
        "    MaxRecoverySeconds = excluded.MaxRecoverySeconds,\r\n" +
        "    MaxAttemptsPerUrl = excluded.MaxAttemptsPerUrl,\r\n" +
        "    SchemaVersion = excluded.SchemaVersion,\r\n" +
        "    LastTransitionUtc = excluded.LastTransitionUtc";

    /// <summary>
    /// Writes run as commands on this session; reads borrow only its connection string.
    /// </summary>
    private readonly IDatabaseSession _session;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// Guards the one-time schema probe; _schemaVerified only goes from false to true, so once it
    /// is set no further probe runs for this instance.
    /// </summary>
    private readonly Lock _schemaLock = new();
    private bool _schemaVerified;

    /// <summary>Initializes a journal over the active audit database session.</summary>
    /// <param name="session">Pooled session for the audit database.</param>
    /// <param name="timeProvider">Clock; defaults to <see cref="TimeProvider.System"/>.</param>
    /// <param name="logger">Optional logger passed to reconciliation.</param>
    public SqliteRateLimitRetryStore(IDatabaseSession session, TimeProvider? timeProvider = null, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(session);

        _session = session;
        // Every UpdatedUtc and LastTransitionUtc stamp written by this store comes from this
        // clock.
        _time = timeProvider ?? TimeProvider.System;
        _logger = logger!;
    }

    #region --  IRateLimitRetryStore  --

    /// <inheritdoc />
    public ValueTask<bool> UpsertPendingAsync(RateLimitRetryDescriptor descriptor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        cancellationToken.ThrowIfCancellationRequested();

        string now = Now();
        // A default FirstObservedUtc is treated as unknown and replaced by the current time; for
        // an existing row the value is ignored anyway, because the update set omits it.
        string firstObserved = descriptor.FirstObservedUtc == default ? now : Format(descriptor.FirstObservedUtc);

        // Generation is always written as 0 here, so a conflicting row is also set back to 0.
        int affected = Write("UpsertPending", (connection, transaction) => connection.Execute(UpsertPendingSql, new
        {
            UrlHash = descriptor.Key.UriHash,
            Stage = descriptor.Key.Stage,
            Url = descriptor.Uri,
            Source = descriptor.Source,
            ParentUrl = descriptor.ParentUri,
            CrawlDepth = descriptor.Depth,
            IsRoot = descriptor.IsRoot ? 1 : 0,
            IsInternal = descriptor.IsInternal ? 1 : 0,
            RedirectChainSummary = descriptor.RedirectChainSummary,
            AttemptCount = descriptor.AttemptCount,
            RateLimit429Count = descriptor.Internal429Count,
            TransportFailureCount = descriptor.TransportFailureCount,
            LastResponseSummary = descriptor.LastResponseSummary,
            NotBeforeUtc = Format(descriptor.NotBeforeUtc),
            FirstObservedUtc = firstObserved,
            UpdatedUtc = now,
            Generation = 0,
        }, transaction));

        // False means the row exists and is already resolved, since an insert or an update of an
        // unresolved row always touches exactly one row.
        return ValueTask.FromResult(affected > 0);
    }

    /// <inheritdoc />
    public ValueTask<bool> TryMarkDispatchedAsync(RateLimitRetryKey key, Guid attemptId, int attemptNumber, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        int affected = Write("MarkDispatched", (connection, transaction) => connection.Execute(MarkDispatchedSql, new
        {
            UrlHash = key.UriHash,
            Stage = key.Stage,
            AttemptId = Format(attemptId),
            AttemptNumber = attemptNumber,
            UpdatedUtc = Now(),
        }, transaction));

        // False means the key has no row, or the guard rejected it because another attempt owns it
        // or the row is past state 1.
        return ValueTask.FromResult(affected > 0);
    }

    /// <inheritdoc />
    public ValueTask<bool> TryMarkPendingAsync(RateLimitRetryKey key, Guid attemptId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        int affected = Write("MarkPending", (connection, transaction) => connection.Execute(MarkPendingSql, new
        {
            UrlHash = key.UriHash,
            Stage = key.Stage,
            AttemptId = Format(attemptId),
            UpdatedUtc = Now(),
        }, transaction));

        return ValueTask.FromResult(affected > 0);
    }

    /// <inheritdoc />
    public ValueTask<bool> TryMarkResultPendingCommitAsync(RateLimitRetryKey key, Guid attemptId, string lastResponseSummary, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        int affected = Write("MarkResultPendingCommit", (connection, transaction) => connection.Execute(MarkResultPendingCommitSql, new
        {
            UrlHash = key.UriHash,
            Stage = key.Stage,
            AttemptId = Format(attemptId),
            LastResponseSummary = lastResponseSummary,
            UpdatedUtc = Now(),
        }, transaction));

        // False means a stale or foreign attempt id, or a row not in state 1 or 2; the summary is
        // then not stored.
        return ValueTask.FromResult(affected > 0);
    }

    /// <inheritdoc />
    public ValueTask<bool> TryMarkResolvedAsync(RateLimitRetryKey key, Guid attemptId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        int affected = Write("MarkResolved", (connection, transaction) => connection.Execute(MarkResolvedSql, new
        {
            UrlHash = key.UriHash,
            Stage = key.Stage,
            AttemptId = Format(attemptId),
            UpdatedUtc = Now(),
        }, transaction));

        return ValueTask.FromResult(affected > 0);
    }

    /// <inheritdoc />
    public ValueTask<RateLimitRetryDescriptor?> GetAsync(RateLimitRetryKey key, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // (UrlHash, Stage) is the upsert's conflict target, so at most one row matches; no match
        // yields null.
        RateLimitRetry? row = Read("Get", connection => connection.QuerySingleOrDefault<RateLimitRetry>(
            $"SELECT {RetryColumns} FROM RateLimitRetry WHERE UrlHash = @UrlHash AND Stage = @Stage",
            new { UrlHash = key.UriHash, Stage = key.Stage }));

        return ValueTask.FromResult(row is null ? null : ToDescriptor(row));
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<RateLimitRetryDescriptor>> ListUnresolvedAsync(long afterSequence, int maxCount, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A non-positive page size returns an empty list without touching the database, which also
        // skips the schema probe.
        if (maxCount <= 0)
        {
            return ValueTask.FromResult<IReadOnlyList<RateLimitRetryDescriptor>>(Array.Empty<RateLimitRetryDescriptor>());
        }

        // afterSequence is an exclusive Id cursor: pass 0 for the first page, then the Sequence of
        // the last descriptor returned.
        List<RateLimitRetry> rows = ReadUnresolvedPage(afterSequence, maxCount);
        return ValueTask.FromResult<IReadOnlyList<RateLimitRetryDescriptor>>(rows.Select(ToDescriptor).ToList());
    }

    /// <inheritdoc />
    public ValueTask<int> CountUnresolvedAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Counts every row not in state 3, so pending, dispatched and awaiting-commit rows are
        // counted together.
        int count = Read("CountUnresolved", connection => connection.ExecuteScalar<int>("SELECT COUNT(*) FROM RateLimitRetry WHERE State <> 3"));
        return ValueTask.FromResult(count);
    }

    /// <inheritdoc />
    public ValueTask SaveCheckpointAsync(RateLimitCoordinatorCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        cancellationToken.ThrowIfCancellationRequested();

        // Dates go through Format, so a null time is stored as NULL. SchemaVersion is fixed at 1,
        // and LastTransitionUtc is stamped from the clock rather than taken from the checkpoint.
        Write("SaveCheckpoint", (connection, transaction) => connection.Execute(SaveCheckpointSql, new
        {
            checkpoint.State,
            checkpoint.Generation,
            checkpoint.ConsecutiveRounds,
            SessionStartUtc = Format(checkpoint.SessionStartUtc),
            BudgetDeadlineUtc = Format(checkpoint.BudgetDeadlineUtc),
            NextEligibleUtc = Format(checkpoint.NextEligibleUtc),
            checkpoint.ReasonCode,
            checkpoint.RawRateLimitCount,
            checkpoint.AbandonedByCapCount,
            checkpoint.MaxConsecutiveRounds,
            checkpoint.ExhaustionAction,
            checkpoint.InitialCooldownSeconds,
            checkpoint.MaxRecoverySeconds,
            checkpoint.MaxAttemptsPerUrl,
            SchemaVersion = 1,
            LastTransitionUtc = Now(),
        }, transaction));

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<RateLimitCoordinatorCheckpoint?> LoadCheckpointAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // SELECT * relies on Dapper matching column names to properties; SchemaVersion and
        // LastTransitionUtc are read but not carried over by ToCheckpoint.
        RateLimitRecoveryCheckpoint? row = Read("LoadCheckpoint", connection =>
            connection.QuerySingleOrDefault<RateLimitRecoveryCheckpoint>("SELECT * FROM RateLimitRecoveryCheckpoint WHERE Id = 1"));

        return ValueTask.FromResult(row is null ? null : ToCheckpoint(row));
    }

    #endregion  --  IRateLimitRetryStore  --

    #region --  IRateLimitRetryJournal  --

    /// <inheritdoc />
    public void VerifySchema()
    {
        // Lock-free fast path once verification has succeeded; the volatile read pairs with the
        // write made under the lock.
        if (Volatile.Read(in _schemaVerified))
        {
            return;
        }

        using (_schemaLock.EnterScope())
        {
            // Checked again under the lock, because another thread may have finished the probe
            // while this one waited.
            if (_schemaVerified)
            {
                return;
            }

            int found;

            try
            {
                using SqliteConnection connection = OpenReadConnection();

                // Counts how many of the two journal tables exist; any result other than 2 means
                // at least one of them is absent.
                found = connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN " +
                    "('RateLimitRetry', 'RateLimitRecoveryCheckpoint')");
            }
            catch (Exception e)
            {
                // Probe failures are wrapped in the journal exception type; _schemaVerified stays
                // false, so the next operation probes again.
                throw new RateLimitJournalException("The rate-limit retry journal could not be probed.", e);
            }

            // Treating a missing table as "no debt" would let a retained audit fake a clean
            // recovery outcome - the exact contract breach this gate exists to prevent.
            if (found != 2)
            {
                throw new RateLimitJournalException(
                    $"The rate-limit retry journal tables are missing from the audit database ({found} of {2} present). " +
                    "The audit was opened by a build that has not run Migration202609211200000000; refusing to treat the retry debt as empty.");
            }

            // Set only after both tables are found, so a failed probe is retried on the next
            // operation instead of being cached.
            _schemaVerified = true;
        }
    }

    /// <inheritdoc />
    public int ResolveCommitted(IReadOnlyList<long> urlHashes)
    {
        // Only rows in state 2 are resolved. Stage is not in the filter, so every stage row of
        // each listed hash is affected.
        return UpdateByUrlHashes("ResolveCommitted",
            "UPDATE RateLimitRetry SET State = 3, Disposition = 1, UpdatedUtc = @UpdatedUtc " +
            "WHERE State = 2 AND UrlHash IN @Hashes",
            urlHashes);
    }

    /// <inheritdoc />
    public int ResolveCommittedAnyState(IReadOnlyList<long> urlHashes)
    {
        // Resolves rows in ANY unresolved state seen in the same committed bundle, not only
        // those awaiting commit.
        return UpdateByUrlHashes("ResolveCommittedAnyState",
            "UPDATE RateLimitRetry SET State = 3, Disposition = 1, UpdatedUtc = @UpdatedUtc " +
            "WHERE State <> 3 AND UrlHash IN @Hashes",
            urlHashes);
    }

    /// <inheritdoc />
    public int RevertUncommittedToPending(IReadOnlyList<long> urlHashes)
    {
        // Puts dispatched or awaiting-commit rows back to state 0 and clears the owner, so a later
        // dispatch may claim them with any attempt id; all stages of each hash are affected.
        return UpdateByUrlHashes("RevertUncommittedToPending",
            "UPDATE RateLimitRetry SET State = 0, AttemptId = NULL, UpdatedUtc = @UpdatedUtc " +
            "WHERE State IN (1, 2) AND UrlHash IN @Hashes",
            urlHashes);
    }

    private int UpdateByUrlHashes(string operation, string sql, IReadOnlyList<long> urlHashes)
    {
        ArgumentNullException.ThrowIfNull(urlHashes);

        int affected = 0;

        foreach (long[] chunk in urlHashes.Chunk(HashChunkSize))
        {
            // Now() is evaluated per chunk, so rows in different chunks can carry slightly
            // different UpdatedUtc values.
            affected += Write(operation, (connection, transaction) => connection.Execute(sql, new { Hashes = chunk, UpdatedUtc = Now() }, transaction));
        }

        return affected;
    }

    /// <inheritdoc />
    public RateLimitRetryReconcileResult Reconcile(IRetryOwnershipAware scheduler, bool manualResume)
    {
        // A new reconciler is built on every call from this store, a committed-result lookup over
        // the same session, the clock, the logger and the default page size, so no reconciler
        // state carries over between calls.
        RateLimitRetryReconciler reconciler = new(this, new UrlResourceCommittedResultLookup(_session).Lookup, _time, _logger, DefaultBatchSize);
        return reconciler.Reconcile(scheduler, manualResume);
    }

    /// <inheritdoc />
    public IEnumerable<RateLimitRetryDescriptor> EnumerateUnresolved(int batchSize)
    {
        // Lazy: pages are read, and rows converted, only as the caller iterates.
        foreach (RateLimitRetry row in EnumerateUnresolvedRows(batchSize))
        {
            yield return ToDescriptor(row);
        }
    }

    /// <inheritdoc />
    public bool ResolveWithDisposition(RateLimitRetryKey key, RateLimitRetryDisposition disposition, int? attemptCount = null, int? rateLimit429Count = null)
    {
        // Unlike the attempt-guarded transitions, ownership is not checked; false means there is
        // no row for the key or it is already in state 3.
        int affected = Write("ResolveWithDisposition", (connection, transaction) => connection.Execute(ResolveWithDispositionSql, new
        {
            UrlHash = key.UriHash,
            Stage = key.Stage,
            Disposition = (int)disposition,
            UpdatedUtc = Now(),
            AttemptCount = attemptCount,
            RateLimit429Count = rateLimit429Count,
        }, transaction));

        return affected > 0;
    }

    /// <inheritdoc />
    public int ResolveAllUnresolved(RateLimitRetryDisposition disposition)
    {
        return Write("ResolveAllUnresolved", (connection, transaction) => connection.Execute(ResolveAllSql, new
        {
            Disposition = (int)disposition,
            UpdatedUtc = Now(),
        }, transaction));
    }

    /// <inheritdoc />
    public IEnumerable<RateLimitRetry> EnumerateUnresolvedRows(int batchSize = DefaultBatchSize)
    {
        // Because this is an iterator, the range check throws on the first MoveNext, not when the
        // method is called.
        if (batchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(batchSize));
        }

        // The cursor starts at 0, so the first page takes rows with Id above 0.
        long after = 0;

        while (true)
        {
            // Each page is a separate read. A row resolved before its page is read is skipped,
            // because every page filters on State <> 3 again.
            List<RateLimitRetry> page = ReadUnresolvedPage(after, batchSize);

            if (page.Count == 0)
            {
                yield break;
            }

            foreach (RateLimitRetry row in page)
            {
                yield return row;
            }

            // Pages are ordered by Id, so the next page starts strictly after the last Id
            // returned; a page ending at Id 1000 leads to the query Id > 1000.
            after = page[^1].Id;

            // A short page means nothing remains, which saves one query; a full page always
            // triggers another read, which may come back empty.
            if (page.Count < batchSize)
            {
                yield break;
            }
        }
    }

    /// <inheritdoc />
    public (int Count, DateTimeOffset? Earliest) GetPendingSummary()
    {
        // Covers state-0 rows only: how many there are and their earliest NotBeforeUtc.
        return Read("GetPendingSummary", connection =>
        {
            (long count, string? earliest) = connection.QuerySingle<(long, string?)>(
                "SELECT COUNT(*) AS Count, MIN(NotBeforeUtc) AS Earliest FROM RateLimitRetry WHERE State = 0");

            // The long count is clamped to int.MaxValue before the cast. MIN compares strings,
            // which follow time order as long as every stamp was written by Format in UTC. No
            // pending rows, or only null stamps, give a null Earliest.
            return ((int)Math.Min(int.MaxValue, count), Parse(earliest));
        });
    }

    #endregion  --  IRateLimitRetryJournal  --

    #region --  execution  --

    private int Write(string operation, Func<IDbConnection, IDbTransaction, int> work)
    {
        // A missing table surfaces as RateLimitJournalException before any SQL is sent.
        VerifySchema();

        int affected = 0;

        // The delegate runs with the session's connection and transaction; the affected count is
        // captured through the closure because the command yields only a receipt.
        DatabaseCommandReceipt receipt = _session.TryExecuteCommand(new DelegateCommand((connection, transaction) =>
        {
            affected = work(connection, transaction);
        }));

        // Because an uncommitted write throws with the session's error as inner exception, a false
        // result from the callers means the guard matched no row, never that the write failed.
        if (!receipt.Committed)
        {
            throw new RateLimitJournalException($"Retry journal write '{operation}' did not commit.", receipt.Error);
        }

        return affected;
    }

    private T Read<T>(string operation, Func<IDbConnection, T> work)
    {
        VerifySchema();

        // A RateLimitJournalException raised inside the work passes through unwrapped; any other
        // failure is wrapped with the operation name.
        try
        {
            using SqliteConnection connection = OpenReadConnection();
            return work(connection);
        }
        catch (RateLimitJournalException)
        {
            throw;
        }
        catch (Exception e)
        {
            throw new RateLimitJournalException($"Retry journal read '{operation}' failed.", e);
        }
    }

    private List<RateLimitRetry> ReadUnresolvedPage(long afterId, int maxCount)
    {
        // Both ListUnresolvedAsync and the enumerator use this; ORDER BY Id is what makes their
        // exclusive Id cursor valid.
        return Read("ListUnresolved", connection => connection.Query<RateLimitRetry>(
            $"SELECT {RetryColumns} FROM RateLimitRetry WHERE State <> 3 AND Id > @After ORDER BY Id LIMIT @Max",
            new { After = afterId, Max = maxCount }).AsList());
    }

    private SqliteConnection OpenReadConnection()
    {
        // A fresh connection is opened per read, and the caller's using disposes it.
        SqliteConnection connection = new(_session.ConnectionString);
        connection.Open();
        return connection;
    }

    #endregion  --  execution  --

    #region --  conversion helpers  --

    private string Now() => Format(_time.GetUtcNow());

    /// <summary>
    /// Converts to UTC before the round-trip "O" format, so every stored stamp has a +00:00 offset
    /// whatever offset the input had.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    private static string? Format(DateTimeOffset? value) => value.HasValue ? Format(value.Value) : null;

    /// <summary>
    /// "N" gives 32 hex digits without hyphens; ToDescriptor parses it back with ParseExact in the
    /// same format.
    /// </summary>
    private static string Format(Guid attemptId) => attemptId.ToString("N");

    private static DateTimeOffset? Parse(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // A string without an offset is taken as UTC, and one with an offset is adjusted to
            // UTC; a malformed value throws, which Read wraps.
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        return null;
    }

    /// <summary>
    /// The row Id becomes Sequence, which feeds the after-sequence cursor of ListUnresolvedAsync.
    /// An empty attempt id becomes null, and a missing FirstObservedUtc maps to default.
    /// </summary>
    internal static RateLimitRetryDescriptor ToDescriptor(RateLimitRetry row)
    {
        return new RateLimitRetryDescriptor
        {
            Key = new RateLimitRetryKey(row.UrlHash, row.Stage),
            Uri = row.Url,
            Sequence = row.Id,
            Source = row.Source,
            ParentUri = row.ParentUrl,
            Depth = row.CrawlDepth,
            IsInternal = row.IsInternal,
            IsRoot = row.IsRoot,
            RedirectChainSummary = row.RedirectChainSummary,
            State = row.State,
            AttemptId = !string.IsNullOrEmpty(row.AttemptId) ? Guid.ParseExact(row.AttemptId, "N") : null,
            AttemptCount = row.AttemptCount,
            Internal429Count = row.RateLimit429Count,
            TransportFailureCount = row.TransportFailureCount,
            LastResponseSummary = row.LastResponseSummary,
            NotBeforeUtc = Parse(row.NotBeforeUtc),
            FirstObservedUtc = Parse(row.FirstObservedUtc) ?? default,
        };
    }

    /// <summary>
    /// Positional mapping: the argument order must match the checkpoint constructor's parameter
    /// order.
    /// </summary>
    private static RateLimitCoordinatorCheckpoint ToCheckpoint(RateLimitRecoveryCheckpoint row)
    {
        return new RateLimitCoordinatorCheckpoint(
            row.State,
            row.Generation,
            row.ConsecutiveRounds,
            Parse(row.SessionStartUtc),
            Parse(row.BudgetDeadlineUtc),
            Parse(row.NextEligibleUtc),
            row.ReasonCode,
            row.RawRateLimitCount,
            row.AbandonedByCapCount,
            row.MaxConsecutiveRounds,
            row.ExhaustionAction,
            row.InitialCooldownSeconds,
            row.MaxRecoverySeconds,
            row.MaxAttemptsPerUrl);
    }

    #endregion  --  conversion helpers  --

    /// <summary>
    /// Adapts a delegate to IDatabaseCommand, so Write can hand any Dapper work to the session's
    /// command execution.
    /// </summary>
    private sealed class DelegateCommand : IDatabaseCommand
    {
        private readonly Action<IDbConnection, IDbTransaction> _work;

        public DelegateCommand(Action<IDbConnection, IDbTransaction> work)
        {
            _work = work;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction) => _work(connection, transaction);
    }
}
