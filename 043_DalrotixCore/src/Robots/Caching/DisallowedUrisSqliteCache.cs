/*
 * Records which URI hashes are disallowed, with the rule that disallowed each one, in a SQLite
 * table. Writes collect in an in-memory buffer and are written in batched transactions on the
 * write connection. Lookups go through a chain of checks: a capped dictionary of confirmed hits,
 * then a Bloom filter whose negatives end the search, then the unflushed buffer and the batch
 * being written, and finally the read-only connection. _flushLock guards the buffer state,
 * _readLock serialises the read connection and _writeLock serialises transactions. Dispose writes
 * the remaining buffer before closing both connections.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Robots.Caching.Queries;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;

namespace Dalrotix.Core.Robots.Caching;

public sealed class DisallowedUrisSqliteCache : IDisallowedUrisCache, IDisposable
{
    public const string DatabaseName = "disallowed_uris_cache.db";

    /// <summary>
    /// A relative path that is not combined with any data directory, unlike the path the
    /// constructor opens.
    /// </summary>
    public static string DatabasePath => Path.Combine("cache", DatabaseName);

    private readonly SqliteConnection _readConnection;

    private readonly SqliteConnection _writeConnection;
    private readonly int _batchSize;
    
    private readonly List<DisallowedUriEntry> _buffer = [];
    /// <summary>
    /// Holds every hash that is still in _buffer or in the batch being written. A hash leaves this
    /// set only after its batch commits.
    /// </summary>
    private readonly HashSet<long> _bufferSet = [];
    private readonly Lock _flushLock = new();
    private  readonly Lock _readLock= new();
    private readonly Lock _writeLock = new();
    /// <summary>
    /// Caches hashes already confirmed as disallowed so repeat lookups skip every later check. It
    /// stops growing once _disallowedUrlCount reaches MaxDisallowedUrls.
    /// </summary>
    private readonly ConcurrentDictionary<long, string> _disallowedUrls = new();

    /// <summary>
    /// The batch currently being written. Lookups scan it so entries stay visible between leaving
    /// _buffer and being committed.
    /// </summary>
    private volatile DisallowedUriEntry[]? _pendingFlush;
    private readonly long _bloomExpectedItems;
    private readonly SqliteBloomFilter _bloomFilter;
    /// <summary>
    /// Once set, lookups and adds stop using the Bloom filter. A filter filled past its expected
    /// item count gives more false positives than it was sized for.
    /// </summary>
    private volatile bool _bloomBypassed;
    private int _cachedCount;
    private bool _disposed;

    private const int MaxDisallowedUrls = 1000000;
    private int _disallowedUrlCount;

    public DisallowedUrisSqliteCache(string dataDirectoryPath, int batchSize = 5000, int cacheSizeMB = 10,
        long bloomExpectedItems = 20000000, double bloomFalsePositiveRate = 0.001)
    {
        _batchSize = batchSize;
        _bloomExpectedItems = bloomExpectedItems;
        var cachePath = Path.Combine(dataDirectoryPath, "cache");
        Directory.CreateDirectory(cachePath);
        var dbPath = Path.Combine(cachePath, DatabaseName);

        // WAL mode is persistent and survives disposal — switch without holding write lock
        _writeConnection = new SqliteConnection($"Data Source={dbPath}");
        _writeConnection.Open();

        using var initCmd = _writeConnection.CreateCommand();
        // A negative cache_size is read by SQLite as kibibytes, so the default of 10 MB gives
        // -10240, which is about 10 MiB of page cache. busy_timeout waits up to 10,000 ms for a
        // lock.
        initCmd.CommandText = $"""
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;
            PRAGMA cache_size=-{cacheSizeMB * 1024};
            PRAGMA busy_timeout=10000;
            PRAGMA temp_store=MEMORY;
            PRAGMA page_size=4096;
            """;
        initCmd.ExecuteNonQuery();
        
        using var createTableCommand = _writeConnection.CreateCommand();
        createTableCommand.CommandText = """
              CREATE TABLE IF NOT EXISTS DisallowedUris (
                  UriHash INTEGER PRIMARY KEY,
                  Url TEXT,
                  Rule TEXT,
                  UriSource INTEGER DEFAULT 0
              ) WITHOUT ROWID;
              """;
        createTableCommand.ExecuteNonQuery();

        // Read-only connection with WAL concurrency pragmas
        _readConnection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        _readConnection.Open();
        // Lookups use their own read-only connection, so they don't wait on the write lock held
        // during a flush transaction. WAL mode lets them read committed rows while a write is
        // open.
        using var readInitCmd = _readConnection.CreateCommand();
        readInitCmd.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA busy_timeout=10000;
            PRAGMA temp_store=MEMORY;
            """;
        readInitCmd.ExecuteNonQuery();

        _bloomFilter =
            new SqliteBloomFilter(Path.Combine(dataDirectoryPath, "bloom", "disallowed_uri_bloom.db"),
                bloomExpectedItems, bloomFalsePositiveRate);

        // Count existing rows; bypass the bloom filter once it is past its expected capacity
        using var countCmd = _writeConnection.CreateCommand();
        countCmd.CommandText = "SELECT COUNT(*) FROM DisallowedUris";
        // The count starts from the rows already in the table. For example, 20,000,000 existing
        // rows against the default capacity bypasses the filter straight away.
        _cachedCount = Convert.ToInt32(countCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (_cachedCount >= bloomExpectedItems)
        {
            _bloomBypassed = true;
        }
    }

    /// <summary>
    /// Checks the memo dictionary first, then the Bloom filter, then the buffer and in-flight
    /// batch, then the database. Every hit found after the memo is added to the memo while the cap
    /// allows.
    /// </summary>
    public (bool IsDisallowed, string? DisallowedRule) IsDisallowed(long uriHash)
    {
        if (_disposed)
        {
            return (false, null);
        }

        if (_disallowedUrls.TryGetValue(uriHash, out var disallowRule))
        {
            return (true, disallowRule);
        }

        // A Bloom filter negative is final because every add inserts the hash into the filter
        // before buffering it. A positive can be false, so the search goes on.
        if (!_bloomBypassed && !_bloomFilter.Contains(uriHash))
        {
            return (false, null);
        }

        /* Check the write buffer first — under high write throughput the buffer can hold
         thousands of entries that haven't flushed yet, and a DB query would miss them. */
        using (_flushLock.EnterScope())
        {
            // Both the buffer scan and the pending scan sit inside this check because hashes stay
            // in _bufferSet until their batch commits.
            if (_bufferSet.Contains(uriHash))
            {
                // Buffer and bloom agree — truly buffered, not a false positive
                foreach (var entry in _buffer)
                {
                    if (entry.UriHash == uriHash)
                    {
                        // The cap check and the add are separate steps. Once the cap is reached,
                        // hits are still returned but no longer cached.
                        if (_disallowedUrlCount < MaxDisallowedUrls && _disallowedUrls.TryAdd(uriHash, entry.Rule))
                        {
                            System.Threading.Interlocked.Increment(ref _disallowedUrlCount);
                        }

                        return (true, entry.Rule);
                    }
                }

                // Also check the entries snapshot currently being flushed to DB
                var pending = _pendingFlush;
                if (pending != null)
                {
                    foreach (var entry in pending)
                    {
                        if (entry.UriHash == uriHash)
                        {
                            if (_disallowedUrlCount < MaxDisallowedUrls && _disallowedUrls.TryAdd(uriHash, entry.Rule))
                            {
                                System.Threading.Interlocked.Increment(ref _disallowedUrlCount);
                            }

                            return (true, entry.Rule);
                        }
                    }
                }
            }
        }

        using (_readLock.EnterScope())
        {
            using var command = _readConnection.CreateCommand();
            command.CommandText = "SELECT Rule FROM DisallowedUris WHERE UriHash = @UriHash LIMIT 1";
            command.Parameters.AddWithValue("@UriHash", uriHash);

            var result = command.ExecuteScalar();

            // A row with a NULL rule is treated as not found here.
            if (result != null && result is not DBNull)
            {
                var rule = result as string;
                if (_disallowedUrlCount < MaxDisallowedUrls && _disallowedUrls.TryAdd(uriHash, rule))
                {
                    System.Threading.Interlocked.Increment(ref _disallowedUrlCount);
                }

                return (true, rule);
            }

            return (false, null);
        }
    }

    /// <summary>
    /// A yes/no check that skips the memo dictionary and loads no rule text. Because _bufferSet
    /// also covers the in-flight batch, one set lookup replaces both scans.
    /// </summary>
    public bool IsDisallowedFast(long uriHash)
    {
        if (_disposed)
        {
            return false;
        }

        if (!_bloomBypassed && !_bloomFilter.Contains(uriHash))
        {
            return false;
        }

        // Check buffer first — 1K PK lookups in-memory beats a SQLite open+query per call
        using (_flushLock.EnterScope())
        {
            if (_bufferSet.Contains(uriHash))
            {
                return true;
            }
        }

        // Single indexed PK existence check — O(log N), doesn't load rule data
        using (_readLock.EnterScope())
        {
            using var command = _readConnection.CreateCommand();
            command.CommandText = "SELECT 1 FROM DisallowedUris WHERE UriHash = @UriHash";
            command.Parameters.AddWithValue("@UriHash", uriHash);

            return command.ExecuteScalar() != null;
        }
    }

    /// <summary>
    /// Buffers one entry and triggers a flush when the buffer reaches _batchSize. With the default
    /// of 5000, the 5000th buffered add writes the batch.
    /// </summary>
    public void AddDisallowed(long urlHash, string url, UriSource uriSource, string disallowRule)
    {
        if (_disposed)
        {
            return;
        }

        bool shouldFlush;
        using (_flushLock.EnterScope())
        {
            // Duplicates are caught only among unflushed and in-flight hashes. A hash already in
            // the table is buffered again, and INSERT OR IGNORE drops that second row.
            if (!_bufferSet.Add(urlHash))
            {
                // Already buffered — skip to avoid duplicate rows and inaccurate count,
                // preventing premature bloom disable under high write contention.
                return;
            }

            // The hash goes into the filter before it becomes visible in the buffer, so a lookup
            // never gets a filter negative for an entry that is already buffered.
            if (!_bloomBypassed)
            {
                _bloomFilter.Add(urlHash);
            }

            _buffer.Add(new DisallowedUriEntry { UriHash = urlHash, Url = url, Rule = disallowRule, UriSource = uriSource });
            var count = Interlocked.Increment(ref _cachedCount);
            shouldFlush = _buffer.Count >= _batchSize;

            // With the default of 20,000,000 expected items, the add that brings the count to
            // 20,000,000 turns the bypass on for all later calls.
            if (!_bloomBypassed && count >= _bloomExpectedItems)
            {
                _bloomBypassed = true;
            }
        }

        // Flushing happens after the lock is released, so the database write does not block other
        // adds and lookups on _flushLock.
        if (shouldFlush)
        {
            Flush();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // Flushing runs before _disposed is set, because FlushToDatabase does nothing once the
            // flag is true.
            Flush();
            _bloomFilter.Dispose();
        }
        finally
        {
            // Mark disposed first so no new operations can grab the locks
            _disposed = true;
            _readConnection.Close();
            _readConnection.Dispose();
            // Checkpoint WAL back into main DB, unlink -wal/-shm files
            using var cmd = _writeConnection.CreateCommand();
            // TRUNCATE copies WAL contents into the main database and resets the WAL file to zero
            // length.
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            cmd.ExecuteNonQuery();
            _writeConnection.Close();
            _writeConnection.Dispose();
        }
    }

    /// <summary>
    /// Takes a snapshot of the buffer under the lock, writes it without holding _flushLock, then
    /// removes the committed hashes.
    /// </summary>
    private void Flush()
    {
        DisallowedUriEntry[] pending;
        using (_flushLock.EnterScope())
        {
            if (_buffer.Count == 0)
            {
                return;
            }

            pending = _buffer.ToArray();
            _buffer.Clear();
            // Publishing the snapshot before the lock is released keeps the entries findable by
            // IsDisallowed while _buffer is empty.
            _pendingFlush = pending;
        }

        if (pending.Length == 0)
        {
            return;
        }

        FlushToDatabase(pending);

        // Clearing _pendingFlush and _bufferSet only after the write means a lookup during the
        // write still finds these hashes, and an add for one of them is rejected as a duplicate.
        using (_flushLock.EnterScope())
        {
            _pendingFlush = null;
            foreach (var entry in pending)
            {
                _bufferSet.Remove(entry.UriHash);
            }
        }
    }

    /// <summary>
    /// Writes one batch in a single transaction, which commits every row together instead of one
    /// commit per row.
    /// </summary>
    private void FlushToDatabase(DisallowedUriEntry[] pending)
    {
        // Must hold write lock for the entire transaction — realistically the connection only supports single
        // writes, and we must also prevent _writeConnection.Close in Dispose before commit.
        using (_writeLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            using var transaction = _writeConnection.BeginTransaction();
            using var command = _writeConnection.CreateCommand();
            command.Transaction = transaction;
            // OR IGNORE keeps the first rule stored for a hash. A later entry with the same hash
            // leaves the existing row unchanged.
            command.CommandText = """
                INSERT OR IGNORE INTO DisallowedUris (UriHash, Url, Rule, UriSource)
                VALUES (@UriHash, @Url, @Rule, @UriSource)
                """;

            var pUriHash = command.Parameters.Add("@UriHash", SqliteType.Integer);
            var pUrl = command.Parameters.Add("@Url", SqliteType.Text);
            var pRule = command.Parameters.Add("@Rule", SqliteType.Text);
            var pUriSource = command.Parameters.Add("@UriSource", SqliteType.Integer);

            // The command is prepared once and its parameter values are rebound for each row of
            // the batch.
            command.Prepare();

            foreach (var uriData in pending)
            {
                pUriHash.Value = uriData.UriHash;
                pUrl.Value = uriData.Url;
                pRule.Value = uriData.Rule;
                pUriSource.Value = (int)uriData.UriSource;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// A value type, so _buffer and the snapshot array hold these entries inline.
    /// </summary>
    private struct DisallowedUriEntry
    {
        public long UriHash;
        public string Url;
        public string Rule;
        public UriSource UriSource;
    }
}
