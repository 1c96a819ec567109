/*
 * Caches one lazily built report context per audit id, with case-insensitive keys, and hands it
 * out through leases that count references. AcquireAsync gets or adds an Entry, takes a reference,
 * awaits the shared build task and wraps the result in a ContextLease whose Dispose gives the
 * reference back. A timer runs the cleanup every 15 seconds, removing unreferenced entries older
 * than the TTL and referenced entries older than the stuck ceiling, and disposing any context
 * whose build succeeded. A lock in each Entry orders reference taking against eviction marking, so
 * an acquire cannot take a reference on an entry that cleanup has marked evicted.
 */
using System.Collections.Concurrent;
using Dalrotix.Core.Api.Reports.Providers;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Utilities;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Caches <see cref="ReportBuildContext"/> instances keyed by audit UUID with time-based expiry.
/// Thread-safe, leased scoping. Flow-free timer for periodic cleanup of stale entries.
/// </summary>
public sealed class ReportBuildContextCache : IDisposable
{
    public const int DefaultTtlSeconds = 45;
    private const int CleanupIntervalSeconds = 15;

    /// <summary>
    /// With OrdinalIgnoreCase, "ABC" and "abc" resolve to the same entry and share one build.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReportBuildContextFactory _factory;
    private readonly TimeSpan _ttl;
    private readonly TimeSpan _stuckRefCeiling;
    private readonly Timer _cleanupTimer;
    private bool _disposed;

    public ReportBuildContextCache(
        IReportBuildContextFactory factory,
        TimeSpan? ttl = null,
        TimeSpan? stuckRefCeiling = null)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _ttl = ttl ?? TimeSpan.FromSeconds(DefaultTtlSeconds);
        // The default ceiling is three times the TTL, so with the 45-second default a
        // still-referenced entry is removed once it is more than 135 seconds old.
        _stuckRefCeiling = stuckRefCeiling ?? TimeSpan.FromTicks(_ttl.Ticks * 3);
        _cleanupTimer = FlowFreeTimer.Start(
            _ => RunCleanup(),
            TimeSpan.FromSeconds(CleanupIntervalSeconds),
            TimeSpan.FromSeconds(CleanupIntervalSeconds));
    }

    public async Task<ContextLease> AcquireAsync(string auditUuid, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(auditUuid))
        {
            throw new ArgumentException("Audit UUID cannot be null or empty.", nameof(auditUuid));
        }

        // GetOrAdd may run the delegate more than once under contention. That is cheap here
        // because Entry only wraps a Lazy, and the factory runs only when Builder.Value is first
        // read.
        // The count is taken before awaiting, so cleanup will not treat an entry mid-build as
        // unreferenced. An entry already claimed by cleanup is skipped and a fresh one is taken.
        Entry entry;
        while (true)
        {
            entry = _entries.GetOrAdd(
                auditUuid,
                static (key, factory) => new Entry(factory, key),
                _factory);

            if (entry.TryIncrementRefCount())
            {
                break;
            }
        }

        try
        {
            // All concurrent acquirers of one key await the same build task; WaitAsync cancels
            // only this caller's wait and leaves the build running.
            var context = await entry.Builder.Value
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);

            return new ContextLease(this, auditUuid, context);
        }
        catch (OperationCanceledException)
        {
            // The reference is returned but the entry is kept, since its build may still succeed
            // for other callers.
            Release(auditUuid);
            throw;
        }
        catch
        {
            Release(auditUuid);
            // Removing a faulted entry lets the next acquire start a fresh build instead of
            // getting the same failure again.
            EvictIfFaulted(auditUuid, entry);
            throw;
        }
    }

    private void EvictIfFaulted(string auditUuid, Entry entry)
    {
        // Checking IsValueCreated first keeps this check from starting a build just to inspect it.
        if (entry.Builder.IsValueCreated && entry.Builder.Value.IsFaulted)
        {
            // Removing the key and value together succeeds only while the stored entry is this
            // same instance, so a newer entry added under the key is left in place.
            var entryKey = new KeyValuePair<string, Entry>(auditUuid, entry);
            ((ICollection<KeyValuePair<string, Entry>>)_entries).Remove(entryKey);
        }
    }

    private void Release(string auditUuid)
    {
        if (_entries.TryGetValue(auditUuid, out var entry))
        {
            entry.DecrementRefCount();
        }
    }

    internal void RunCleanupForTest() => RunCleanup();

    internal int GetRefCountForTest(string auditUuid) =>
        _entries.TryGetValue(auditUuid, out var entry) ? entry.RefCount : -1;

    internal bool ContainsForTest(string auditUuid) => _entries.ContainsKey(auditUuid);

    private void RunCleanup()
    {
        // Example with a 45-second TTL: an entry created 50 seconds ago with a count of 0 is
        // expired, and one created 140 seconds ago that still has 2 references counts as stuck.
        var now = DateTime.UtcNow;
        var expiryThreshold = now - _ttl;
        var stuckRefThreshold = now - _stuckRefCeiling;

        foreach (var kvp in _entries)
        {
            try
            {
                var entry = kvp.Value;
                var isExpiredUnreferenced = entry.RefCount <= 0 && entry.CreatedAtUtc < expiryThreshold;
                var isStuckWithRef = entry.RefCount > 0 && entry.CreatedAtUtc < stuckRefThreshold;

                if (!isExpiredUnreferenced && !isStuckWithRef)
                {
                    continue;
                }

                // Only the unreferenced case is marked evicted. Marking fails if an acquire took a
                // reference after the count was read above, and then the entry is kept.
                if (isExpiredUnreferenced && !entry.TryMarkEvicted())
                {
                    continue;
                }

                if (_entries.TryRemove(kvp.Key, out var removedEntry))
                {
                    DisposeEntry(removedEntry);
                }
            }
            catch
            {
                // Continue cleanup for other entries
            }
        }
    }

    /// <summary>
    /// Only a successfully built context is disposed. Unstarted, running or faulted builds leave
    /// nothing to dispose here.
    /// </summary>
    private static void DisposeEntry(Entry entry)
    {
        if (!entry.Builder.IsValueCreated)
        {
            return;
        }

        var task = entry.Builder.Value;
        if (task.Status == TaskStatus.RanToCompletion)
        {
            task.Result.Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag makes repeated Dispose calls return early. The timer is stopped before entries
        // are removed so cleanup does not keep running alongside teardown.
        _disposed = true;
        _cleanupTimer.Dispose();

        // Remove and dispose all entries
        foreach (var kvp in _entries)
        {
            if (_entries.TryRemove(kvp.Key, out var entry))
            {
                DisposeEntry(entry);
            }
        }
    }

    /// <summary>
    /// Disposable lease that holds a reference count on a cached context. Releasing the lease
    /// decrements the refcount and allows eviction when the entry expires.
    /// </summary>
    public sealed class ContextLease : IDisposable
    {
        private readonly ReportBuildContextCache _cache;
        private readonly string _auditUuid;
        private bool _released;

        internal ContextLease(ReportBuildContextCache cache, string auditUuid, ReportBuildContext context)
        {
            _cache = cache;
            _auditUuid = auditUuid;
            Context = context;
        }

        public ReportBuildContext Context { get; }

        /// <summary>
        /// The _released flag makes a lease give back its reference at most once, however often it
        /// is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_released)
            {
                return;
            }

            _released = true;
            _cache.Release(_auditUuid);
        }
    }

    private sealed class Entry
    {
        private readonly object _gate = new();
        private int _refCount;
        private bool _evicted;

        public Entry(IReportBuildContextFactory factory, string auditUuid)
        {
            // ExecutionAndPublication runs the factory at most once per entry even with concurrent
            // readers, and Task.Run moves the synchronous Create off the caller's thread.
            Builder = new Lazy<Task<ReportBuildContext>>(
                () => Task.Run(() => factory.Create(auditUuid)),
                LazyThreadSafetyMode.ExecutionAndPublication);
            // Age is measured from the creation of the entry, not from the end of the build or
            // from the last acquire.
            CreatedAtUtc = DateTime.UtcNow;
        }

        public Lazy<Task<ReportBuildContext>> Builder { get; }
        public DateTime CreatedAtUtc { get; }
        public int RefCount => _refCount;

        public bool TryIncrementRefCount()
        {
            lock (_gate)
            {
                if (_evicted)
                {
                    return false;
                }

                Interlocked.Increment(ref _refCount);
                return true;
            }
        }

        public bool TryMarkEvicted()
        {
            lock (_gate)
            {
                // This runs under the same lock as TryIncrementRefCount, so a count read here
                // cannot be raised before _evicted is set.
                if (Volatile.Read(ref _refCount) > 0)
                {
                    return false;
                }

                _evicted = true;
                return true;
            }
        }
        /// <summary>
        /// Decrementing does not take the lock. It only lowers the count, which TryMarkEvicted
        /// reads under the lock.
        /// </summary>
        public void DecrementRefCount() => Interlocked.Decrement(ref _refCount);
    }
}
