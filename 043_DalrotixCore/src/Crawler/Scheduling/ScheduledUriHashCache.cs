using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Numerics;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.Data.Sqlite;
using IDisposable = System.IDisposable;
namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// In-memory set of scheduled URI hashes with no bound and no persistence; the byte? value is
/// unused, so the dictionary serves only as a concurrent set.
/// </summary>
public sealed class ScheduledUriHashCache : IScheduledUriHashCache
{
    private ConcurrentDictionary<long, byte?> ScheduledUriHashes { get; init; } = new();

    public int Count => ScheduledUriHashes.Count;

    public bool Contains(long uriHash) => ScheduledUriHashes.ContainsKey(uriHash);

    public bool Contains(PageToCrawl page) => ScheduledUriHashes.ContainsKey(page.UriHash);

    /// <summary>
    /// A null page or a zero hash is rejected and reported as not added, so zero is never stored as
    /// a hash.
    /// </summary>
    public bool Add(PageToCrawl page)
    {
        if (page is null || page.UriHash == 0L)
        {
            return false;
        }

        return Add(page.UriHash);
    }

    /// <summary>
    /// TryAdd makes concurrent duplicate adds race safely: exactly one caller gets true for a given
    /// hash.
    /// </summary>
    public bool Add(long uriHash) => ScheduledUriHashes.TryAdd(uriHash, null);

    /// <summary>
    /// Nothing is buffered here, so the live count is already exact.
    /// </summary>
    public int UpdateScheduledUriCount() => ScheduledUriHashes.Count;

    public void Dispose()
    {
        ScheduledUriHashes?.Clear();
    }
}

/// <summary>
/// SQLite-backed cache with a bloom filter for fast negative lookups.
/// 
/// Architecture:
/// 1. RAM cache: Concurrent bounded direct-mapped membership slots optimized for high-volume sequential crawls
/// 2. Bloom filter: Fast negative lookups to avoid unnecessary shard queries (20M items, ~18MB)
/// 3. Per-shard mutexes stop readers from contending on one command while preserving one reusable command per shard read path
/// 4. A fixed SQLite page size and per-shard cache sizes bound each connection's native page cache
/// 5. Write connection with its own mutex for batched inserts
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class ScheduledUriHashSqliteCache : IScheduledUriHashCache
{
    private const int DiagnosticLogInterval = 100_000;
    private const int MinimumHotCacheSlots = 64 * 1024;
    private const int MaximumHotCacheSlots = 1024 * 1024 * 8;
    /// <summary>
    /// Fibonacci hashing multiplier (2^64 divided by the golden ratio); multiplying spreads nearby
    /// hashes before the top bits pick a slot.
    /// </summary>
    private const ulong HotCacheMixer = 11400714819323198485UL;
    private const int MaximumReadShards = 4;
    /// <summary>
    /// Past batch size times this, Add blocks on a synchronous flush; with the default 5000 that is
    /// 100,000 unflushed hashes.
    /// </summary>
    private const int PendingBackpressureMultiple = 20;
    public const string DatabaseName = "scheduled_uri_cache.db";
    private const string ContainsSql = "SELECT 1 FROM ScheduledUriHash WHERE UriHash = @UriHash";

    private readonly ReadShard[] _readShards;

    // Shard by the low bits of the same hash Add stores, keeping read-mostly duplicate checks spread out.
    private readonly int _readShardMask;
    private readonly SqliteConnection _writeConnection;
    private readonly int _batchSize;
    private readonly long[] _hotCache;
    private readonly int _hotCacheShift;
    private readonly ILogger? _logger;
    private readonly long _bloomExpectedItems;

    // Prevent concurrent flushes
    private readonly Lock _flushLock = new();
    private readonly Lock _writeLock = new();
    private readonly ConcurrentDictionary<long, byte> _pending = new();
    private readonly ConcurrentQueue<long> _buffer = new();
    private readonly SqliteBloomFilter _bloomFilter;
    private int _cachedCount;
    private int _pendingCount;
    private volatile bool _bloomBypassed;
    private volatile bool _disposed;
    private int _disposeClaimed;
    private long _containsTotalCalls;
    private long _containsHotHits;
    private long _containsSqliteReadCalls;
    public int Count => Volatile.Read(ref _cachedCount);
    public static string DatabasePath => Path.Combine("cache", DatabaseName);

    public ScheduledUriHashSqliteCache(
        string dataDirectoryPath,
        int batchSize = 5000,
        int cacheSizeMB = 10,
        long bloomExpectedItems = 20_000_000,
        double bloomFalsePositiveRate = 0.001,
        ILogger? logger = null)
    {
        _batchSize = batchSize;
        _bloomExpectedItems = bloomExpectedItems;
        _logger = logger?.ForContext(GetType());
        // Slot count is a power of two, so the shift below selects exactly log2(slots) top bits;
        // 65,536 slots gives a shift of 48.
        int hotCacheSlots = ChooseHotCacheSlots(bloomExpectedItems);
        _hotCache = new long[hotCacheSlots];
        _hotCacheShift = 64 - BitOperations.TrailingZeroCount(hotCacheSlots);

        string cacheDirectory = Path.Combine(dataDirectoryPath, "cache");
        Directory.CreateDirectory(cacheDirectory);
        
        string dbPath = Path.Combine(cacheDirectory, DatabaseName);

        _writeConnection = new SqliteConnection($"Data Source={dbPath}");
        _writeConnection.Open();

        using SqliteCommand command = _writeConnection.CreateCommand();
        command.CommandText = $@"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA cache_size=-{cacheSizeMB * 1024};
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;
PRAGMA page_size=4096;";
        command.ExecuteNonQuery();

        using SqliteCommand tableCommand = _writeConnection.CreateCommand();
        tableCommand.CommandText = @"CREATE TABLE IF NOT EXISTS ScheduledUriHash (UriHash INTEGER PRIMARY KEY) WITHOUT ROWID;";
        tableCommand.ExecuteNonQuery();

        int readShardCount = ChooseReadShardCount();
        // The shard count is a power of two, so the count minus one masks the low bits of the hash
        // into a shard index.
        _readShardMask = readShardCount - 1;
        _readShards = new ReadShard[readShardCount];
        try
        {
            // Each shard gets an equal part of the cache budget with a floor of 2 MB; 10 MB over 4
            // shards gives 2 MB each.
            int shardCacheMb = Math.Max(2, cacheSizeMB / readShardCount);
            for (int index = 0; index < readShardCount; index++)
            {
                _readShards[index] = new ReadShard(dbPath, shardCacheMb);
            }

            _bloomFilter = new SqliteBloomFilter(
                Path.Combine(dataDirectoryPath, "bloom", "scheduled_uri_bloom.db"),
                bloomExpectedItems,
                bloomFalsePositiveRate);

            // Initialize cached count from database - once loaded we will maintain it
            // internally to avoid repeated round trips from service layers.
            using SqliteCommand countCommand = _writeConnection.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(*) FROM ScheduledUriHash";
            _cachedCount = Convert.ToInt32(countCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
            // A database reopened at or past bloom capacity skips the filter from the start,
            // because its false-positive rate would no longer hold.
            if (_cachedCount >= _bloomExpectedItems)
            {
                _bloomBypassed = true;
            }
        }
        catch
        {
            // Dispose connections the constructor has already opened before rethrowing, so a failed
            // initialisation cannot leak a file handle (the partially initialised cache is unusable anyway).
            foreach (ReadShard shard in _readShards)
            {
                TryDispose(shard, _logger);
            }

            TryDispose(_bloomFilter, _logger);
            TryDispose(_writeConnection, _logger);
            throw;
        }
    }

    /// <summary>
    /// Disposes a partially initialised resource on the constructor failure path, logging only if that
    /// cleanup itself fails so the original initialisation exception is the one that propagates.
    /// </summary>
    private static void TryDispose(IDisposable? resource, ILogger? logger)
    {
        try
        {
            resource?.Dispose();
        }
        catch (Exception ex)
        {
            logger?.Warning(ex, "Failed to dispose a partially initialised resource");
        }
    }

    public bool Contains(long uriHash)
    {
        if (_disposed)
        {
            // Dispose closed every shard connection; ungated SqliteContains would
            // ObjectDisposedException on the first call after Dispose. Report "not
            // seen" instead so post-teardown callers don't crash, mirroring Add().
            return false;
        }

        // The call counter is taken before the early returns, so logging fires on every 100,000th
        // call only when that call reaches SQLite.
        long totalCalls = Interlocked.Increment(ref _containsTotalCalls);
        // Pending hashes are checked too, because queued hashes are not yet in SQLite until a
        // flush commits them.
        if (HotCacheContains(uriHash) || _pending.ContainsKey(uriHash))
        {
            Interlocked.Increment(ref _containsHotHits);
            return true;
        }

        // Bloom filter fast-path: definite NO means definitely not in cache
        // This saves the SQLite query for ~99.9% of URLs not in cache
        // Bypassed once the item count estimate has passed its capacity, since
        // the false-positive rate is no longer bounded - SQLite becomes authority
        if (!_bloomBypassed && !_bloomFilter.Contains(uriHash))
        {
            return false;
        }

        Interlocked.Increment(ref _containsSqliteReadCalls);
        if (totalCalls % DiagnosticLogInterval == 0)
        {
            _logger?.Information(
                "Contains stats: Total={Total}, HotHits={HotHits}, SqliteReads={SqliteReads}",
                totalCalls,
                Interlocked.Read(ref _containsHotHits),
                Interlocked.Read(ref _containsSqliteReadCalls));
        }

        // Query only the shard that would contain this hash
        if (!SqliteContains(uriHash))
        {
            return false;
        }

        // A confirmed hit is promoted so repeat checks of the same hash skip SQLite; it may evict
        // another hash that shares the slot.
        HotCacheAdd(uriHash);
        return true;
    }

    public bool Add(long uriHash)
    {
        if (_disposed)
        {
            return false;
        }

        // Check if already in RAM cache or buffer (O(1))
        if (HotCacheContains(uriHash) || _pending.ContainsKey(uriHash))
        {
            return false;
        }

        // Check if bloom filter says it might already exist
        // Bypassed once the filter has exhausted its design capacity - past that
        // point the false-positive rate is unbounded, so membership is resolved
        // by the authoritative SQLite query alone (primary key index)
        if (_bloomBypassed || _bloomFilter.Contains(uriHash))
        {
            // Bloom says maybe exists, verify with SQLite
            if (SqliteContains(uriHash))
            {
                HotCacheAdd(uriHash);
                return false;
            }
        }

        // Add to buffer and pending set
        if (!_pending.TryAdd(uriHash, 0))
        {
            return false;
        }

        // Don't add to bloom when bypassed: nothing will ever query it again
        if (!_bloomBypassed)
        {
            // Added to bloom before enqueueing, so once a hash is visible anywhere a later check
            // cannot take the definite-no path for it.
            _bloomFilter.Add(uriHash);
        }

        _buffer.Enqueue(uriHash);

        int newCount = Interlocked.Increment(ref _cachedCount);
        if (!_bloomBypassed && newCount >= _bloomExpectedItems)
        {
            _bloomBypassed = true;
            _logger?.Information(
                "Bloom filter reached its expected capacity of {Expected:N0} and is now bypassed; membership checks that miss the hot cache will fall through to SQLite",
                _bloomExpectedItems);
        }

        int pendingCount = Interlocked.Increment(ref _pendingCount);
        // Hard limit: the producer waits for a flush. Below it, at batch size, TryFlush gives up
        // at once if another thread is flushing.
        if (pendingCount >= _batchSize * PendingBackpressureMultiple)
        {
            // Apply backpressure for pathological producers that outrun a
            // background flush. Normal producers enqueue without waiting for
            // a database write to complete.
            Flush();
        }
        else if (pendingCount >= _batchSize)
        {
            TryFlush();
        }

        return true;
    }

    public int UpdateScheduledUriCount()
    {
        if (_disposed)
        {
            // Every shard connection is already closed, so SqliteContains's
            // lock callback would throw ObjectDisposedException. Return the
            // retained count instead - there is nothing in-progress to flush.
            return Volatile.Read(ref _cachedCount);
        }

        // Flush first so the SQLite count includes buffered hashes; the count then replaces the
        // running estimate.
        FlushAll();

        // Get actual count from first shard read path (they all return same total)
        ReadShard readShard = _readShards[0];
        using (readShard.Gate.EnterScope())
        {
            if (_disposed)
            {
                return Volatile.Read(ref _cachedCount);
            }

            using SqliteCommand countCommand = readShard.Connection.CreateCommand();
            countCommand.CommandText = "SELECT COUNT(*) FROM ScheduledUriHash";
            int count = Convert.ToInt32(countCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
            
            // Update cached count with actual value
            Interlocked.Exchange(ref _cachedCount, count);
            return count;
        }
    }

    public void Dispose()
    {
        // Only the first caller runs teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposeClaimed, 1) == 1)
        {
            return;
        }

        try
        {
            FlushAll();
        }
        finally
        {
            // Let Bloom finish/unwind before readers release the owner shared connection.
            TryDispose(_bloomFilter, _logger);

            using (_writeLock.EnterScope())
            {
                // Set under the write lock so any flush already past its check completes, and any
                // later flush sees disposed and skips the write.
                _disposed = true;

                foreach (ReadShard readShard in _readShards)
                {
                    // Each shard is closed under its own gate, so no in-flight read is using the
                    // connection while it closes.
                    using (readShard.Gate.EnterScope())
                    {
                        readShard.Dispose();
                    }
                }

                if (_writeConnection.State == ConnectionState.Open)
                {
                    using SqliteCommand checkpoint = _writeConnection.CreateCommand();
                    // Truncates the WAL into the main file so the database is left without a large
                    // write-ahead log.
                    checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    checkpoint.ExecuteNonQuery();
                    _writeConnection.Close();
                }

                _writeConnection.Dispose();
            }
        }
    }

    /// <summary>
    /// Zero is the empty-slot value, so a zero hash never counts as a hot hit and is never stored.
    /// </summary>
    private bool HotCacheContains(long uriHash)
    {
        return uriHash != 0L && Volatile.Read(ref _hotCache[HotCacheSlot(uriHash)]) == uriHash;
    }

    private void HotCacheAdd(long uriHash)
    {
        if (uriHash == 0L)
        {
            return;
        }

        Volatile.Write(ref _hotCache[HotCacheSlot(uriHash)], uriHash);
    }

    /// <summary>
    /// Direct-mapped: two hashes that land in one slot evict each other, so a miss here proves
    /// nothing and the caller falls through.
    /// </summary>
    private int HotCacheSlot(long uriHash)
    {
        unchecked
        {
            ulong mixed = (ulong)uriHash * HotCacheMixer;
            return (int)(mixed >> _hotCacheShift);
        }
    }

    private static int ChooseHotCacheSlots(long expectedItems)
    {
        // About a quarter of expected items, rounded up to a power of two between 64K and 8M
        // slots; 20M items gives 8M slots (64 MB).
        long target = Math.Clamp(expectedItems / 4L, MinimumHotCacheSlots, MaximumHotCacheSlots);
        int slots = MinimumHotCacheSlots;
        while (slots < target && slots < MaximumHotCacheSlots)
        {
            slots <<= 1;
        }

        return slots;
    }

    private static int ChooseReadShardCount()
    {
        int count = 1;
        // Up to 4 shards, never more than half the processor count; 8 cores gives 4, 2 cores gives
        // 1.
        while (count < MaximumReadShards && count * 2 <= Environment.ProcessorCount)
        {
            count <<= 1;
        }

        return count;
    }

    private bool SqliteContains(long uriHash)
    {
        ReadShard readShard = _readShards[(int)(uriHash & _readShardMask)];
        using (readShard.Gate.EnterScope())
        {
            if (_disposed)
            {
                // Dispose claimed first and closed this shard under its gate.
                // A waiter overtaking the write gate must report absence rather
                // than reopen or query the recycled owner connection.
                return false;
            }

            return readShard.Contains(uriHash);
        }
    }

    private void TryFlush()
    {
        if (!_flushLock.TryEnter())
        {
            return;
        }
        
        try
        {
            // One batch per lock acquire. Looping while the buffer is non-empty
            // would have one worker draining the whole buffer while its peers
            // spin.
            FlushLocked();
        }
        finally
        {
            _flushLock.Exit();
        }
    }

    private void FlushAll()
    {
        using (_flushLock.EnterScope())
        {
            while (FlushLocked())
            {
                // Repeatedly drain until empty
            }
        }
    }

    private void Flush()
    {
        using (_flushLock.EnterScope())
        {
            FlushLocked();
        }
    }

    /// <summary>
    /// Caller must hold the flush lock. Returns false once the buffer is empty, which ends the
    /// FlushAll loop.
    /// </summary>
    private bool FlushLocked()
    {
        if (_buffer.IsEmpty)
        {
            return false;
        }

        // Collect batch
        List<long> batch = new(_batchSize);
        while (batch.Count < _batchSize && _buffer.TryDequeue(out long hash))
        {
            batch.Add(hash);
        }

        if (batch.Count == 0)
        {
            return false;
        }

        // Copy batch data for lock-free DB write
        long[] pending = batch.ToArray();
        // The pending count drops before the write and is restored on failure, so a failed batch
        // counts toward the next backpressure check.
        Interlocked.Add(ref _pendingCount, -pending.Length);

        try
        {
            FlushToDatabase(pending);
        }
        catch
        {
            // On failure hashes are requeued and stay in the pending set, so they still count as
            // scheduled and are retried.
            foreach (long hash in pending)
            {
                _buffer.Enqueue(hash);
            }

            Interlocked.Add(ref _pendingCount, pending.Length);
            throw;
        }

        foreach (long hash in pending)
        {
            // Hashes go into the hot cache before leaving the pending set, so Contains sees each
            // one in at least one place throughout.
            HotCacheAdd(hash);
        }

        foreach (long hash in pending)
        {
            _pending.TryRemove(hash, out _);
        }

        return true;
    }

    private void FlushToDatabase(long[] pending)
    {
        using (_writeLock.EnterScope())
        {
            if (_disposed)
            {
                // Dispose wins once shutdown has entered this gate. This prevents an in-flight
                // worker flush from resurrecting readers Dispose is waiting to release.
                return;
            }

            using SqliteTransaction transaction = _writeConnection.BeginTransaction();
            using SqliteCommand insert = _writeConnection.CreateCommand();

            insert.Transaction = transaction;
            // OR IGNORE makes a replayed batch or a hash already stored a no-op instead of a key
            // violation.
            insert.CommandText = "INSERT OR IGNORE INTO ScheduledUriHash (UriHash) VALUES (@UriHash)";

            SqliteParameter uriHashParam = insert.Parameters.Add("@UriHash", SqliteType.Integer);
            insert.Prepare();

            foreach (long hash in pending)
            {
                uriHashParam.Value = hash;
                insert.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Read-only connection with one prepared lookup command; callers must hold Gate, because the
    /// command and its parameter are reused.
    /// </summary>
    private sealed class ReadShard : IDisposable
    {
        public Lock Gate { get; } = new();

        public SqliteConnection Connection { get; }

        private readonly SqliteCommand _containsCommand;
        private readonly SqliteParameter _uriHashParameter;
        private bool _disposed;

        public ReadShard(string databasePath, int cacheSizeMB)
        {
            Connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
            Connection.Open();

            using SqliteCommand configure = Connection.CreateCommand();
            configure.CommandText = $@"PRAGMA cache_size=-{cacheSizeMB * 1024};
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;";
            configure.ExecuteNonQuery();

            _containsCommand = Connection.CreateCommand();
            _containsCommand.CommandText = ContainsSql;
            _uriHashParameter = _containsCommand.Parameters.Add("@UriHash", SqliteType.Integer);
            _containsCommand.Prepare();
        }

        public bool Contains(long uriHash)
        {
            _uriHashParameter.Value = uriHash;
            // The query returns a row only when the hash exists, so a null scalar means absent.
            return _containsCommand.ExecuteScalar() is not null;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _containsCommand.Dispose();
            Connection.Close();
            Connection.Dispose();
        }
    }
}
