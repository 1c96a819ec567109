/*
 * Records hashes of page content per URL in a SQLite table and answers duplicate-content questions
 * with grouped SQL counts. Tracking calls append entries to an in-memory buffer under _flushLock.
 * When the buffer reaches the batch size, it is swapped out and written in one transaction under
 * _dbLock, so appends can continue while the database write runs. Each query flushes first, so its
 * results include entries still pending. Crawl statistics are stored as JSON in a key/value table
 * on FlushAsync and Dispose, and LoadStateAsync reads them back to resume a crawl.
 */
namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;


/// <summary>
/// SQLite-backed implementation of CrawlTimeStatistics for low-memory environments.
/// <para>
/// Stores content hash tracking data in SQLite instead of memory, dramatically
/// reducing memory usage during large crawls. Data is flushed automatically
/// whenever the pending buffer reaches the batch size.
/// </para>
/// </summary>
public sealed class CrawlTimeStatisticsSqliteCache : CrawlTimeStatistics
{
    public const string DatabaseName = "crawltime_stats.db";

    private readonly Serilog.ILogger _logger;
    private readonly Microsoft.Data.Sqlite.SqliteConnection _connection;
    /// <summary>
    /// Number of buffered entries that triggers an automatic flush: with 5000, the call adding the
    /// 5000th entry writes the batch. A value of 0 or less makes every tracking call flush.
    /// </summary>
    private readonly int _batchSize;

    // Pending inserts – read in flush, written by tracking methods
    private readonly List<ContentHashEntry> _buffer;
    /// <summary>
    /// Kept equal to _buffer.Count and changed only while _flushLock is held.
    /// </summary>
    private int _bufferCount;
    private readonly System.Threading.Lock _flushLock = new();

    // DB access is protected by a separate lock – written in both flush and query
    private readonly System.Threading.Lock _dbLock = new();

    /// <summary>
    /// Lets a second Dispose return at once instead of flushing into a closed connection.
    /// </summary>
    private bool _disposed;

    public CrawlTimeStatisticsSqliteCache(
        Serilog.ILogger logger,
        string databasePath,
        Dalrotix.WebsiteAuditor.Contracts.Configuration.IWebsiteAuditorConfiguration? configuration = null,
        int batchSize = 5000,
        int cacheSizeMB = 20)
        : base(logger, configuration)
    {
        _logger = logger.ForContext<CrawlTimeStatisticsSqliteCache>();
        _batchSize = batchSize;
        // The batch size doubles as the initial list capacity, so a negative value makes this
        // constructor throw.
        _buffer = new List<ContentHashEntry>(batchSize);

        _connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={databasePath}");
        _connection.Open();

        InitializeDatabase(cacheSizeMB);
    }

    private void InitializeDatabase(int cacheSizeMB)
    {
        using (_dbLock.EnterScope())
        {
            using var command = _connection.CreateCommand();

            // SQLite pragmas for bulk insert performance
            int cacheSize = -(cacheSizeMB * 1024); // Negative for KB, so -20480 = 20MB
            // WAL lets reads run alongside a write. busy_timeout makes a locked database wait up
            // to 10 seconds before failing. page_size only takes effect on a database that has not
            // yet been written.
            command.CommandText = $@"
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                PRAGMA cache_size = {cacheSize};
                PRAGMA busy_timeout = 10000;
                PRAGMA temp_store = MEMORY;
                PRAGMA page_size = 4096;
            ";
            command.ExecuteNonQuery();

            // Create tables
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS ContentHashUrl (
                    Type INTEGER NOT NULL,
                    Hash INTEGER NOT NULL,
                    HrefLang TEXT NOT NULL DEFAULT 'none',
                    UrlHash INTEGER NOT NULL,
                    PRIMARY KEY (Type, Hash, HrefLang, UrlHash)
                ) WITHOUT ROWID;

                CREATE TABLE IF NOT EXISTS CrawlStatisticsState (
                    Key TEXT PRIMARY KEY,
                    Value TEXT NOT NULL
                ) WITHOUT ROWID;
            ";
            command.ExecuteNonQuery();
        }
    }

    #region Tracking methods

    public override void TrackContentHash(long bodyTextHash, long urlHash, string? hrefLang = null)
        => TrackHashInternal(type: (int)ContentHashType.BodyText, bodyTextHash, urlHash, hrefLang);

    public override void TrackTitleHash(long titleHash, long urlHash, string? hrefLang = null)
        => TrackHashInternal(type: (int)ContentHashType.Title, titleHash, urlHash, hrefLang);

    public override void TrackMetaDescriptionHash(long metaDescriptionHash, long urlHash, string? hrefLang = null)
        => TrackHashInternal(type: (int)ContentHashType.MetaDescription, metaDescriptionHash, urlHash, hrefLang);

    public override void TrackH1Hash(long h1Hash, long urlHash, string? hrefLang = null)
        => TrackHashInternal(type: (int)ContentHashType.H1, h1Hash, urlHash, hrefLang);

    /// <summary>
    /// The two hashes are merged into one value under a separate type, so a page is a duplicate
    /// here only when both its title and its meta description match another page's.
    /// </summary>
    public override void TrackTitleAndMetaDescriptionHash(long titleHash, long metaDescriptionHash, long urlHash, string? hrefLang = null)
    {
        long combinedHash = ContentHashCombiner.CombineTitleAndMetaDescription(titleHash, metaDescriptionHash);
        TrackHashInternal(type: (int)ContentHashType.TitleAndMetaDescription, combinedHash, urlHash, hrefLang);
    }

    /// <summary>
    /// Every tracking method funnels into this method. A caller-supplied "none" and a null hreflang
    /// land in the same group.
    /// </summary>
    private void TrackHashInternal(int type, long hash, long urlHash, string? hrefLang)
    {
        var entry = new ContentHashEntry(type, hash, hrefLang ?? "none", urlHash);

        bool shouldFlush;
        using (_flushLock.EnterScope())
        {
            _buffer.Add(entry);
            _bufferCount++;
            shouldFlush = _bufferCount >= _batchSize;
        }

        // The flush runs outside the lock. Two threads that both cross the threshold may both call
        // Flush, and the second then finds an empty or small buffer.
        if (shouldFlush)
        {
            Flush();
        }
    }

    #endregion

    #region Flush

    /// <summary>
    /// The work is synchronous and ignores the token. It writes pending hashes, then the current
    /// statistics snapshot.
    /// </summary>
    public override Task FlushAsync(CancellationToken cancellationToken = default)
    {
        Flush();
        SaveCrawlStatistics();
        return Task.CompletedTask;
    }

    private void Flush()
    {
        ContentHashEntry[] pending;

        using (_flushLock.EnterScope())
        {
            if (_bufferCount == 0)
            {
                return;
            }

            // The entries are copied to an array and the buffer is cleared before the lock is
            // released, so the slow database write never blocks tracking calls.
            pending = [.. _buffer];
            _buffer.Clear();
            _bufferCount = 0;
        }

        // Concurrent flushes queue on _dbLock. Because inserts ignore existing rows, the order in
        // which batches land does not change the stored data.
        FlushToDatabase(pending);
    }

    private void FlushToDatabase(ContentHashEntry[] pending)
    {
        using (_dbLock.EnterScope())
        {
            // The whole batch is one transaction, so it commits all at once. An exception before
            // Commit rolls the batch back when the transaction is disposed.
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT OR IGNORE INTO ContentHashUrl (Type, Hash, HrefLang, UrlHash) VALUES (@Type, @Hash, @HrefLang, @UrlHash)";

            var typeParam = command.Parameters.Add("@Type", Microsoft.Data.Sqlite.SqliteType.Integer);
            var hashParam = command.Parameters.Add("@Hash", Microsoft.Data.Sqlite.SqliteType.Integer);
            var langParam = command.Parameters.Add("@HrefLang", Microsoft.Data.Sqlite.SqliteType.Text);
            var urlHashParam = command.Parameters.Add("@UrlHash", Microsoft.Data.Sqlite.SqliteType.Integer);
            // The statement is prepared once and reused for each row, with only the parameter
            // values changing.
            command.Prepare();

            foreach (var item in pending)
            {
                typeParam.Value = item.Type;
                hashParam.Value = item.Hash;
                langParam.Value = item.HrefLang;
                urlHashParam.Value = item.UrlHash;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// The table always holds a single row, keyed 'CrawlStatistics', which INSERT OR REPLACE
    /// overwrites on each save.
    /// </summary>
    private void SaveCrawlStatistics()
    {
        using (_dbLock.EnterScope())
        {
            string serialized = System.Text.Json.JsonSerializer.Serialize(CrawlStatistics);

            using var command = _connection.CreateCommand();
            command.CommandText = "INSERT OR REPLACE INTO CrawlStatisticsState (Key, Value) VALUES ('CrawlStatistics', @Value)";
            command.Parameters.AddWithValue("@Value", serialized);
            command.ExecuteNonQuery();
        }
    }

    #endregion

    #region Duplicate detection

    /// <summary>
    /// This is an iterator, so Flush and the query run on the first MoveNext, not at the call. A
    /// group qualifies when two or more distinct URLs share its type, hash and language. For
    /// example, two pages with the same title hash and no hreflang give one row (Title, hash,
    /// 'none', 2). Only counts are returned: UrlHashes is always empty.
    /// </summary>
    public override IEnumerable<KeyValuePair<ContentHashKey, DuplicateContentInfo>> StreamDuplicateContentCounts(bool hasHreflang, Action<string>? logMessage = null, CancellationToken cancellationToken = default)
    {
        Flush();

        var results = new List<KeyValuePair<ContentHashKey, DuplicateContentInfo>>();

        // All rows are read into results before anything is yielded, so the lock and the reader
        // are released before the caller sees the first item.
        using (_dbLock.EnterScope())
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"
                SELECT Type, Hash, HrefLang, COUNT(*) as Cnt
                FROM ContentHashUrl
                GROUP BY Type, Hash, HrefLang
                HAVING Cnt > 1";

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var type = (ContentHashType)reader.GetInt32(0);
                var hash = reader.GetInt64(1);
                string hreflang = reader.GetString(2);
                // The 'none' sentinel is turned back into null so the keys match those built from
                // an absent hreflang.
                string? hrefLang = string.Equals(hreflang, "none", StringComparison.Ordinal) ? null : hreflang;
                int count = reader.GetInt32(3);

                var key = new ContentHashKey(hash, hrefLang, type);
                var info = new DuplicateContentInfo { Count = count, UrlHashes = [] };
                results.Add(new KeyValuePair<ContentHashKey, DuplicateContentInfo>(key, info));
            }
        }

        logMessage?.Invoke($"Streamed {results.Count:N0} duplicate content groups from SQLite");

        foreach (var result in results)
        {
            // Cancellation ends the sequence quietly instead of throwing.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            yield return result;
        }
    }

    #endregion

    #region Resource duplicate detection

    /// <summary>
    /// Resource tracking is not persisted to SQLite, so this cache reports no duplicate resources.
    /// </summary>
    public override IEnumerable<KeyValuePair<ResourceHashKey, int>> StreamDuplicateResourceCounts(CancellationToken cancellationToken = default)
    {
        yield break;
    }

    #endregion

    #region Counts

    /// <summary>
    /// Counts distinct URLs across every hash type, so a URL tracked for its title, H1 and body
    /// counts once.
    /// </summary>
    public override int GetTrackedUrlCount()
    {
        Flush();

        using (_dbLock.EnterScope())
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM (SELECT DISTINCT UrlHash FROM ContentHashUrl)";
            // SQLite returns COUNT(*) as a 64-bit integer, which Convert narrows to int.
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    #endregion

    #region Resume support

    /// <summary>
    /// Loads the persisted CrawlStatistics state from SQLite, restoring the
    /// statistics counters when the stored state contains at least one URL.
    /// </summary>
    public override Task LoadStateAsync(CancellationToken cancellationToken = default)
    {
        using (_dbLock.EnterScope())
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT Value FROM CrawlStatisticsState WHERE Key = 'CrawlStatistics'";
            var result = command.ExecuteScalar() as string;

            // With no stored row, or stored statistics showing zero URLs, the current in-memory
            // CrawlStatistics is kept unchanged.
            if (result != null)
            {
                var stats = System.Text.Json.JsonSerializer.Deserialize<CrawlStatistics>(result);
                if (stats != null && stats.Urls > 0)
                {
                    CrawlStatistics = stats;
                    _logger.Information("Loaded CrawlStatistics state from SQLite: {Urls:N0} URLs", stats.Urls);
                }
            }
        }

        return Task.CompletedTask;
    }

    #endregion

    #region Clear/Dispose

    /// <summary>
    /// Only database rows are removed. Entries still in the buffer survive and are written by the
    /// next flush.
    /// </summary>
    public override Task ClearAsync(CancellationToken cancellationToken = default)
    {
        using (_dbLock.EnterScope())
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "DELETE FROM ContentHashUrl; DELETE FROM CrawlStatisticsState";
            command.ExecuteNonQuery();
        }
        return Task.CompletedTask;
    }

    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Pending hashes and statistics are written first. The finally block closes the connection
        // even if that writing throws.
        try
        {
            Flush();
            SaveCrawlStatistics();
        }
        finally
        {
            using var command = _connection.CreateCommand();
            // TRUNCATE copies the write-ahead log into the main database file and empties the log,
            // leaving the data in the single database file.
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();

            _connection.Close();
            _connection.Dispose();
        }
    }

    #endregion

    /// <summary>
    /// Struct keeps the entry by value, avoiding heap allocations in the hot tracking path.
    /// </summary>
    private readonly record struct ContentHashEntry(int Type, long Hash, string HrefLang, long UrlHash)
    {
        public int Type { get; init; } = Type;

        public long Hash { get; init; } = Hash;

        public string HrefLang { get; init; } = HrefLang;

        public long UrlHash { get; init; } = UrlHash;
    }
}
