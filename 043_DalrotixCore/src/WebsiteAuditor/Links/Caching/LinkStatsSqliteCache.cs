/*
 * Aggregates inbound-link counters per link in a local SQLite file, then copies the totals into a
 * separate crawl database. AddStats merges records by HrefHash in an in-memory dictionary. Flush
 * swaps that dictionary out and upserts it in one transaction, adding to any existing row, and
 * ApplyToDatabase flushes, attaches the cache file and updates UrlResource and Link rows from it.
 * A second path tracks seen HTML-node hashes: each batch is checked against a buffer set, an
 * optional bloom filter and the HtmlNodeHashes table, and only unseen hashes are buffered and
 * later inserted. One write connection and one read-only connection are shared under separate
 * locks, and Dispose flushes before closing both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching
{
    public sealed class LinkStatsSqliteCache : IDisposable
    {
        /// <summary>
        /// On a repeated HrefHash every counter is added to the stored value rather than replacing
        /// it, so one link flushed across several batches still sums correctly: 3 inlinks in one
        /// flush and 2 in a later one leave 5 in the row.
        /// </summary>
        private const string UpsertSql = @"INSERT INTO LinkStats (
    HrefHash,
    InternalInlinkCount,
    InternalInlinkUrlCount,
    InternalFollowInlinkCount,
    InternalFollowedInlinkUrlCount,
    InternalNofollowedInlinkUrlCount,
    InternalNofollowInlinkCount,
    InternalFollowContentInlinkCount,
    InternalNofollowContentInlinkCount,
    FollowInlinksWithNonDescriptiveText,
    JavaScriptLinkCount
) VALUES (
    @HrefHash,
    @InternalInlinkCount,
    @InternalInlinkUrlCount,
    @InternalFollowInlinkCount,
    @InternalFollowedInlinkUrlCount,
    @InternalNofollowedInlinkUrlCount,
    @InternalNofollowInlinkCount,
    @InternalFollowContentInlinkCount,
    @InternalNofollowContentInlinkCount,
    @FollowInlinksWithNonDescriptiveText,
    @JavaScriptLinkCount
)
ON CONFLICT(HrefHash) DO UPDATE SET
    InternalInlinkCount = InternalInlinkCount + excluded.InternalInlinkCount,
    InternalInlinkUrlCount = InternalInlinkUrlCount + excluded.InternalInlinkUrlCount,
    InternalFollowInlinkCount = InternalFollowInlinkCount + excluded.InternalFollowInlinkCount,
    InternalFollowedInlinkUrlCount = InternalFollowedInlinkUrlCount + excluded.InternalFollowedInlinkUrlCount,
    InternalNofollowedInlinkUrlCount = InternalNofollowedInlinkUrlCount + excluded.InternalNofollowedInlinkUrlCount,
    InternalNofollowInlinkCount = InternalNofollowInlinkCount + excluded.InternalNofollowInlinkCount,
    InternalFollowContentInlinkCount = InternalFollowContentInlinkCount + excluded.InternalFollowContentInlinkCount,
    InternalNofollowContentInlinkCount = InternalNofollowContentInlinkCount + excluded.InternalNofollowContentInlinkCount,
    FollowInlinksWithNonDescriptiveText = FollowInlinksWithNonDescriptiveText + excluded.FollowInlinksWithNonDescriptiveText,
    JavaScriptLinkCount = JavaScriptLinkCount + excluded.JavaScriptLinkCount";

        /// <summary>
        /// Copies the cached totals onto each UrlResource row whose UrlHash equals a cached
        /// HrefHash; rows without a cache entry keep their values. The mix flag is 1 only when both
        /// follow and nofollow counts are positive, so 4 follow and 1 nofollow give 1 while 4 and 0
        /// give 0. It reads through the alias cache, so the cache file must be attached first.
        /// </summary>
        private const string FinalizationSql = @"UPDATE UrlResource SET
    InternalInlinkCount = c.InternalInlinkCount,
    InternalInlinkUrlCount = c.InternalInlinkUrlCount,
    InternalFollowInlinkCount = c.InternalFollowInlinkCount,
    InternalFollowedInlinkUrlCount = c.InternalFollowedInlinkUrlCount,
    InternalNofollowedInlinkUrlCount = c.InternalNofollowedInlinkUrlCount,
    InternalNofollowInlinkCount = c.InternalNofollowInlinkCount,
    InternalFollowContentInlinkCount = c.InternalFollowContentInlinkCount,
    InternalNofollowContentInlinkCount = c.InternalNofollowContentInlinkCount,
    FollowInlinksWithNonDescriptiveText = c.FollowInlinksWithNonDescriptiveText,
    JavaScriptLinkCount = c.JavaScriptLinkCount,
    IncomingLinksAreMixOfFollowAndNofollow = CASE
        WHEN c.InternalFollowInlinkCount > 0 AND c.InternalNofollowInlinkCount > 0
        THEN 1 ELSE 0 END
FROM cache.LinkStats c
WHERE UrlResource.UrlHash = c.HrefHash";

        /// <summary>
        /// Counts, for each HtmlNodeUrlTextHash, the distinct parent pages that use it, ignoring
        /// rows where a page links to itself. That count is written into Link.LinkingUrls, and Link
        /// rows with no matching group get 0 through IFNULL. MATERIALIZED makes the grouped counts
        /// be computed once rather than per updated row.
        /// </summary>
        private const string LinkFinalizationSql = @"WITH LinkGroupPageCounts AS MATERIALIZED (
    SELECT
        HtmlNodeUrlTextHash AS LinkGroupHash,
        COUNT(DISTINCT ParentUrlHash) AS LinkingPageCount
    FROM UrlResourceLink
    WHERE HrefHash <> ParentUrlHash
    GROUP BY HtmlNodeUrlTextHash)
UPDATE Link
SET LinkingUrls = IFNULL(
    (SELECT LinkingPageCount
     FROM LinkGroupPageCounts
     WHERE LinkGroupPageCounts.LinkGroupHash = Link.HtmlNodeUrlTextHash),
    0)";

        public const string DatabaseName = "linkstats_cache.db";
        /// <summary>
        /// A relative path under a cache folder, not combined with any data directory, unlike the
        /// path the constructor builds from dataDirectoryPath.
        /// </summary>
        public static string DatabasePath => Path.Combine("cache", DatabaseName);

        private readonly string _databasePath;
        private readonly string _readConnectionString;
        private readonly int _batchSize;
        private readonly Microsoft.Data.Sqlite.SqliteConnection _writeConnection;
        private readonly Microsoft.Data.Sqlite.SqliteConnection _readConnection;
        /// <summary>
        /// _flushLock guards _buffer, _writeLock serializes every use of _writeConnection and
        /// _readLock serializes _readConnection; _htmlNodeFlushLock guards both HTML-node buffers.
        /// </summary>
        private readonly Lock _flushLock = new();
        private readonly Lock _writeLock = new();
        private readonly Lock _readLock = new();
        private readonly Serilog.ILogger? _logger;

        /// <summary>
        /// Pending stats keyed by HrefHash. It is replaced with a fresh dictionary on each flush
        /// instead of being cleared, so the taken snapshot can be written outside the lock.
        /// </summary>
        private Dictionary<long, LinkStatsStruct> _buffer;
        private readonly List<long> _htmlNodeHashBuffer = new();
        /// <summary>
        /// Mirrors _htmlNodeHashBuffer for constant-time lookups. A hash stays here until its
        /// insert has committed, so at every moment it is visible either here or in the table.
        /// </summary>
        private readonly HashSet<long> _htmlNodeHashBufferSet = new();
        private readonly Lock _htmlNodeFlushLock = new();
        private bool _disposed;

        /// <summary>
        /// The write connection is opened first so that it creates the database file and both
        /// tables; the read-only connection opened afterwards cannot create the file.
        /// </summary>
        public LinkStatsSqliteCache(string dataDirectoryPath, int batchSize = 10_000, int cacheSizeMB = 20, Serilog.ILogger? logger = null)
        {
            var cacheDirectoryPath = Path.Combine(dataDirectoryPath, "cache");
            Directory.CreateDirectory(cacheDirectoryPath);

            _databasePath = Path.Combine(cacheDirectoryPath, DatabaseName);
            _batchSize = batchSize;
            _logger = logger?.ForContext(GetType());

            _buffer = new Dictionary<long, LinkStatsStruct>(batchSize);
            _readConnectionString = $"Data Source={_databasePath};Mode=ReadOnly";

            _writeConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_databasePath}");
            _writeConnection.Open();
            using (var cmd = _writeConnection.CreateCommand())
            {
                // A negative cache_size is measured in KiB, so the default 20 MB becomes -20480.
                // busy_timeout makes a locked database wait up to 10 seconds instead of failing at
                // once.
                cmd.CommandText = $@"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA cache_size=-{cacheSizeMB * 1024};
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;
PRAGMA page_size=4096;";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = _writeConnection.CreateCommand())
            {
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS LinkStats (
    HrefHash INTEGER PRIMARY KEY,
    InternalInlinkCount INTEGER NOT NULL DEFAULT 0,
    InternalInlinkUrlCount INTEGER NOT NULL DEFAULT 0,
    InternalFollowInlinkCount INTEGER NOT NULL DEFAULT 0,
    InternalFollowedInlinkUrlCount INTEGER NOT NULL DEFAULT 0,
    InternalNofollowedInlinkUrlCount INTEGER NOT NULL DEFAULT 0,
    InternalNofollowInlinkCount INTEGER NOT NULL DEFAULT 0,
    InternalFollowContentInlinkCount INTEGER NOT NULL DEFAULT 0,
    InternalNofollowContentInlinkCount INTEGER NOT NULL DEFAULT 0,
    FollowInlinksWithNonDescriptiveText INTEGER NOT NULL DEFAULT 0,
    JavaScriptLinkCount INTEGER NOT NULL DEFAULT 0
) WITHOUT ROWID;
CREATE TABLE IF NOT EXISTS HtmlNodeHashes (Hash INTEGER PRIMARY KEY) WITHOUT ROWID;";
                cmd.ExecuteNonQuery();
            }

            // Kept open for the duplicate lookups in TryAddHtmlNodeHashBatch and only touched
            // under _readLock.
            _readConnection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_databasePath};Mode=ReadOnly");
            _readConnection.Open();
            using (var cmd = _readConnection.CreateCommand())
            {
                cmd.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stats arriving after Dispose are dropped. A record whose HrefHash is already buffered is
        /// summed into the existing entry, so the dictionary holds at most one entry per link and
        /// its size counts distinct links, not calls.
        /// </summary>
        public void AddStats(LinkStatsStruct stats)
        {
            if (_disposed)
                return;

            bool shouldFlush;
            lock (_flushLock)
            {
                // GetValueRefOrAddDefault returns a reference into the dictionary's storage, so
                // Accumulate changes the stored struct itself rather than a copy; a new key starts
                // as a default struct and is then overwritten.
                ref var slot = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(_buffer, stats.HrefHash, out bool exists);
                if (exists)
                    slot.Accumulate(stats);
                else
                    slot = stats;
                // Flush runs after the lock is released, so other threads keep adding to the new
                // buffer while this batch is written.
                shouldFlush = _buffer.Count >= _batchSize;
            }

            if (shouldFlush)
                Flush();
        }

        public void Flush()
        {
            if (_disposed)
                return;

            LinkStatsStruct[] pending;
            lock (_flushLock)
            {
                // Snapshot and swap happen together under the lock; records added after this point
                // land in the new dictionary and wait for the next flush.
                pending = _buffer.Count > 0 ? _buffer.Values.ToArray() : Array.Empty<LinkStatsStruct>();
                if (pending.Length > 0)
                    _buffer = new Dictionary<long, LinkStatsStruct>(_batchSize);
            }

            if (pending.Length > 0)
            {
                try
                {
                    FlushToDatabase(pending);
                }
                catch
                {
                    // On failure the snapshot is merged back into the current buffer, summing with
                    // anything added meanwhile, so no counts are lost and a later flush retries
                    // them.
                    lock (_flushLock)
                    {
                        foreach (var batch in pending)
                        {
                            ref LinkStatsStruct slot = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(_buffer, batch.HrefHash, out bool exists);
                            if (exists)
                                slot.Accumulate(batch);
                            else
                                slot = batch;
                        }
                    }
                    // The original exception reaches the caller, and the HTML-node flush below is
                    // skipped for this call.
                    throw;
                }
            }

            // Runs on every call, including when no stats were pending.
            FlushHtmlNodeHashes();
        }

        /// <summary>
        /// Returns true only when this call buffered the hash as new.
        /// </summary>
        public bool TryAddHtmlNodeHash(long hash, SqliteBloomFilter? bloom)
        {
            return TryAddHtmlNodeHashBatch(stackalloc long[1] { hash }, bloom).Count > 0;
        }

        /// <summary>
        /// Returns each input hash that this call newly recorded, once. Hashes already buffered,
        /// already in HtmlNodeHashes or repeated in the input are left out: for input [7, 7] with 7
        /// unseen, the result is [7]. When a bloom filter is given, each newly recorded hash is
        /// also added to it.
        /// </summary>
        public List<long> TryAddHtmlNodeHashBatch(ReadOnlySpan<long> hashes, SqliteBloomFilter? bloom)
        {
            if (_disposed || hashes.Length == 0)
                return new List<long>();

            var result = new List<long>();

            // Step 1: Filter against in-memory buffer (under lock)
            List<long> candidates;
            lock (_htmlNodeFlushLock)
            {
                candidates = new List<long>(hashes.Length);
                foreach (var hash in hashes)
                {
                    if (!_htmlNodeHashBufferSet.Contains(hash))
                        candidates.Add(hash);
                }
            }

            // Every input hash is already waiting in the buffer, so none is new.
            if (candidates.Count == 0)
                return result;

            // Step 2: Fast bloom check to separate definite new hashes from potential duplicates
            var definiteNew = new List<long>(candidates.Count);
            var potentialDuplicates = new List<long>();

            // A bloom miss proves the hash was never added, so only bloom hits need a database
            // lookup.
            if (bloom != null)
            {
                foreach (var hash in candidates)
                {
                    if (!bloom.Contains(hash))
                        definiteNew.Add(hash);
                    else
                        potentialDuplicates.Add(hash);
                }
            }
            else
            {
                // Without a bloom filter, every candidate goes to the database check.
                potentialDuplicates = candidates;
            }

            // Step 3: Query DB only for potential duplicates (outside lock)
            HashSet<long>? foundInDb = null;
            if (potentialDuplicates.Count > 0)
            {
                foundInDb = new HashSet<long>(potentialDuplicates.Count);

                lock (_readLock)
                {
                    // Use direct IN query for small batches, chunked IN queries for large ones
                    if (potentialDuplicates.Count <= 500)
                    {
                        using var cmd = _readConnection.CreateCommand();
                        // Build parameterized IN clause
                        var paramNames = new string[potentialDuplicates.Count];
                        for (int i = 0; i < potentialDuplicates.Count; i++)
                        {
                            paramNames[i] = $"@h{i}";
                            cmd.Parameters.AddWithValue(paramNames[i], potentialDuplicates[i]);
                        }
                        cmd.CommandText = $"SELECT Hash FROM HtmlNodeHashes WHERE Hash IN ({string.Join(',', paramNames)})";
                        using var reader = cmd.ExecuteReader();
                        while (reader.Read())
                            foundInDb.Add(reader.GetInt64(0));
                    }
                    else
                    {
                        // For large batches, query in chunks to keep the parameter count bounded
                        foreach (var chunk in ChunkList(potentialDuplicates, 500))
                        {
                            using var cmd = _readConnection.CreateCommand();
                            var paramNames = new string[chunk.Count];
                            for (int i = 0; i < chunk.Count; i++)
                            {
                                paramNames[i] = $"@h{i}";
                                cmd.Parameters.AddWithValue(paramNames[i], chunk[i]);
                            }
                            cmd.CommandText = $"SELECT Hash FROM HtmlNodeHashes WHERE Hash IN ({string.Join(',', paramNames)})";
                            using var reader = cmd.ExecuteReader();
                            while (reader.Read())
                                foundInDb.Add(reader.GetInt64(0));
                        }
                    }
                }

                // Add hashes that were NOT found in DB to definiteNew
                foreach (var hash in potentialDuplicates)
                {
                    // A bloom hit that the table lacks is a false positive, so it counts as new.
                    if (!foundInDb.Contains(hash))
                        definiteNew.Add(hash);
                }
            }

            // Step 4: Buffer the definite new hashes
            if (definiteNew.Count > 0)
            {
                bool shouldFlush;
                lock (_htmlNodeFlushLock)
                {
                    foreach (var hash in definiteNew)
                    {
                        // The set's Add rejects duplicates within this batch and hashes that
                        // another caller buffered after step 1. Only successful adds go into the
                        // bloom filter, the buffer and the result.
                        if (_htmlNodeHashBufferSet.Add(hash))
                        {
                            bloom?.Add(hash);
                            _htmlNodeHashBuffer.Add(hash);
                            result.Add(hash);
                        }
                    }

                    // Uses the same batch size as the stats buffer, and the flush runs outside the
                    // lock.
                    shouldFlush = _htmlNodeHashBuffer.Count >= _batchSize;
                }

                if (shouldFlush)
                    FlushHtmlNodeHashes();
            }

            return result;
        }

        /// <summary>
        /// Yields consecutive slices in order: 1203 items with a size of 500 give 500, 500 and 203.
        /// </summary>
        private static IEnumerable<List<long>> ChunkList(List<long> source, int chunkSize)
        {
            for (int i = 0; i < source.Count; i += chunkSize)
                yield return source.GetRange(i, Math.Min(chunkSize, source.Count - i));
        }

        /// <summary>
        /// Opens its own short-lived read-only connection and counts only flushed rows; stats still
        /// in the buffer are not included.
        /// </summary>
        public long GetCount()
        {
            using var readConn = OpenReadConnection();
            using var cmd = readConn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM LinkStats";
            return (long)cmd.ExecuteScalar()!;
        }

        /// <summary>
        /// Like GetCount, this reads only flushed rows, keyed by HrefHash, and leaves Update at its
        /// default value.
        /// </summary>
        public Dictionary<long, LinkStatsStruct> ReadAll()
        {
            using var readConn = OpenReadConnection();
            using var cmd = readConn.CreateCommand();
            cmd.CommandText = "SELECT * FROM LinkStats";
            using var reader = cmd.ExecuteReader();
            var result = new Dictionary<long, LinkStatsStruct>();
            while (reader.Read())
            {
                var stats = new LinkStatsStruct
                {
                    HrefHash = reader.GetInt64(reader.GetOrdinal("HrefHash")),
                    InternalInlinkCount = reader.GetInt32(reader.GetOrdinal("InternalInlinkCount")),
                    InternalInlinkUrlCount = reader.GetInt32(reader.GetOrdinal("InternalInlinkUrlCount")),
                    InternalFollowInlinkCount = reader.GetInt32(reader.GetOrdinal("InternalFollowInlinkCount")),
                    InternalFollowedInlinkUrlCount = reader.GetInt32(reader.GetOrdinal("InternalFollowedInlinkUrlCount")),
                    InternalNofollowedInlinkUrlCount = reader.GetInt32(reader.GetOrdinal("InternalNofollowedInlinkUrlCount")),
                    InternalNofollowInlinkCount = reader.GetInt32(reader.GetOrdinal("InternalNofollowInlinkCount")),
                    InternalFollowContentInlinkCount = reader.GetInt32(reader.GetOrdinal("InternalFollowContentInlinkCount")),
                    InternalNofollowContentInlinkCount = reader.GetInt32(reader.GetOrdinal("InternalNofollowContentInlinkCount")),
                    FollowInlinksWithNonDescriptiveText = reader.GetInt32(reader.GetOrdinal("FollowInlinksWithNonDescriptiveText")),
                    JavaScriptLinkCount = reader.GetInt32(reader.GetOrdinal("JavaScriptLinkCount")),
                };
                result[stats.HrefHash] = stats;
            }
            return result;
        }

        /// <summary>
        /// Returns the number of UrlResource rows changed by the first update, or -1 after logging
        /// if either update throws. The Link pass adds nothing to that count.
        /// </summary>
        public int ApplyToDatabase(string targetDatabasePath)
        {
            // Writes buffered stats first so that the attached file holds every total.
            Flush();

            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={targetDatabasePath}");
            connection.Open();

            using (var tuneCmd = connection.CreateCommand())
            {
                tuneCmd.CommandText = "PRAGMA busy_timeout=10000;PRAGMA journal_mode=WAL;PRAGMA synchronous=NORMAL;PRAGMA temp_store=MEMORY;PRAGMA cache_size=-20480;";
                tuneCmd.ExecuteNonQuery();
            }

            // FinalizationSql reads through the alias cache, so the attach must come before it.
            using var attachCmd = connection.CreateCommand();
            attachCmd.CommandText = "ATTACH DATABASE @CachePath AS cache";
            attachCmd.Parameters.AddWithValue("@CachePath", _databasePath);
            attachCmd.ExecuteNonQuery();

            try
            {
                using var updateCmd = connection.CreateCommand();
                updateCmd.CommandText = FinalizationSql;
                int rows = updateCmd.ExecuteNonQuery();

                // LinkFinalizationSql needs both tables, so targets without them only get the
                // UrlResource update.
                if (TableExists(connection, "Link") && TableExists(connection, "UrlResourceLink"))
                {
                    using var linkFinalize = connection.CreateCommand();
                    linkFinalize.CommandText = LinkFinalizationSql;
                    linkFinalize.ExecuteNonQuery();
                }

                return rows;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Error applying link stats to database {DatabasePath}", targetDatabasePath);
                return -1;
            }
            finally
            {
                // Detaches on both success and failure, so the target is left without the
                // attachment before the connection is disposed.
                using var detachCmd = connection.CreateCommand();
                detachCmd.CommandText = "DETACH cache";
                detachCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks sqlite_master for a table with exactly this name; a view or index of the same
        /// name does not count.
        /// </summary>
        private static bool TableExists(Microsoft.Data.Sqlite.SqliteConnection connection, string tableName)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @Name";
            cmd.Parameters.AddWithValue("@Name", tableName);
            return (long)cmd.ExecuteScalar()! > 0;
        }

        /// <summary>
        /// Flushes before closing, and _disposed is set only afterwards because Flush returns at
        /// once when it is true. The finally block closes the connections even if the flush throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            try
            {
                Flush();
            }
            finally
            {
                _disposed = true;
                _readConnection.Close();
                _readConnection.Dispose();

                using (var cmd = _writeConnection.CreateCommand())
                {
                    // Copies the write-ahead log into the main database file and truncates the
                    // log, so the data then lives in the main file alone.
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    cmd.ExecuteNonQuery();
                }

                _writeConnection.Close();
                _writeConnection.Dispose();
            }
        }

        /// <summary>
        /// Takes the buffered list under the lock and clears it, writes outside the lock, and only
        /// then drops the hashes from the set.
        /// </summary>
        private void FlushHtmlNodeHashes()
        {
            long[] pending;
            lock (_htmlNodeFlushLock)
            {
                if (_htmlNodeHashBuffer.Count == 0)
                    return;
                pending = _htmlNodeHashBuffer.ToArray();
                _htmlNodeHashBuffer.Clear();
            }

            if (pending.Length == 0) return;

            FlushHtmlNodeHashesToDatabase(pending);

            // Flushed hashes are now in the database, so drop them from the buffer set
            lock (_htmlNodeFlushLock)
            {
                // Removing only after the commit means a concurrent lookup never finds a hash
                // missing from both the set and the table.
                foreach (var hash in pending)
                    _htmlNodeHashBufferSet.Remove(hash);
            }
        }

        /// <summary>
        /// Inserts in one transaction with one prepared statement reused for every hash. INSERT OR
        /// IGNORE turns a hash that is already stored into a no-op, and the method does nothing
        /// once disposed.
        /// </summary>
        private void FlushHtmlNodeHashesToDatabase(long[] pending)
        {
            lock (_writeLock)
            {
                if (_disposed)
                    return;
                using var tx = _writeConnection.BeginTransaction();
                using var cmd = _writeConnection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT OR IGNORE INTO HtmlNodeHashes (Hash) VALUES (@Hash)";
                var paramHash = cmd.Parameters.Add("@Hash", Microsoft.Data.Sqlite.SqliteType.Integer);
                cmd.Prepare();
                foreach (var hash in pending)
                {
                    paramHash.Value = hash;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Holds _writeLock so this transaction and the HTML-node inserts never interleave on the
        /// shared write connection. It returns without writing once the cache is disposed or the
        /// connection is closed or broken.
        /// </summary>
        private void FlushToDatabase(LinkStatsStruct[] pending)
        {
            lock (_writeLock)
            {
                if (pending.Length == 0)
                    return;

                if (_disposed || _writeConnection == null || _writeConnection.State is System.Data.ConnectionState.Closed or System.Data.ConnectionState.Broken)
                    return;

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                using var tx = _writeConnection.BeginTransaction();
                using var cmd = _writeConnection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = UpsertSql;

                var paramHrefHash = cmd.Parameters.Add("@HrefHash", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalInlinkCount = cmd.Parameters.Add("@InternalInlinkCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalInlinkUrlCount = cmd.Parameters.Add("@InternalInlinkUrlCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalFollowInlinkCount = cmd.Parameters.Add("@InternalFollowInlinkCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalFollowedInlinkUrlCount = cmd.Parameters.Add("@InternalFollowedInlinkUrlCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalNofollowedInlinkUrlCount = cmd.Parameters.Add("@InternalNofollowedInlinkUrlCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalNofollowInlinkCount = cmd.Parameters.Add("@InternalNofollowInlinkCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalFollowContentInlinkCount = cmd.Parameters.Add("@InternalFollowContentInlinkCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramInternalNofollowContentInlinkCount = cmd.Parameters.Add("@InternalNofollowContentInlinkCount", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramFollowInlinksWithNonDescriptiveText = cmd.Parameters.Add("@FollowInlinksWithNonDescriptiveText", Microsoft.Data.Sqlite.SqliteType.Integer);
                var paramJavaScriptLinkCount = cmd.Parameters.Add("@JavaScriptLinkCount", Microsoft.Data.Sqlite.SqliteType.Integer);

                cmd.Prepare();

                foreach (var stat in pending)
                {
                    paramHrefHash.Value = stat.HrefHash;
                    paramInternalInlinkCount.Value = stat.InternalInlinkCount;
                    paramInternalInlinkUrlCount.Value = stat.InternalInlinkUrlCount;
                    paramInternalFollowInlinkCount.Value = stat.InternalFollowInlinkCount;
                    paramInternalFollowedInlinkUrlCount.Value = stat.InternalFollowedInlinkUrlCount;
                    paramInternalNofollowedInlinkUrlCount.Value = stat.InternalNofollowedInlinkUrlCount;
                    paramInternalNofollowInlinkCount.Value = stat.InternalNofollowInlinkCount;
                    paramInternalFollowContentInlinkCount.Value = stat.InternalFollowContentInlinkCount;
                    paramInternalNofollowContentInlinkCount.Value = stat.InternalNofollowContentInlinkCount;
                    paramFollowInlinksWithNonDescriptiveText.Value = stat.FollowInlinksWithNonDescriptiveText;
                    paramJavaScriptLinkCount.Value = stat.JavaScriptLinkCount;
                    cmd.ExecuteNonQuery();
                }

                // After the commit the rows are visible to the read-only connections used for
                // lookups and reads.
                tx.Commit();
                stopwatch.Stop();
                _logger?.Debug("Flushed {Count} unique stats in {ElapsedMs}ms", pending.Length, stopwatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// The caller owns the returned connection and must dispose it; each call opens a new one
        /// rather than sharing _readConnection.
        /// </summary>
        private Microsoft.Data.Sqlite.SqliteConnection OpenReadConnection()
        {
            var conn = new Microsoft.Data.Sqlite.SqliteConnection(_readConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;";
            cmd.ExecuteNonQuery();
            return conn;
        }
    }
}
