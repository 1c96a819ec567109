/*
 * Persists every queued crawl page to a SQLite database in WAL mode, so the frontier can be
 * rebuilt after the process ends. It also keeps one cursor row of ids and counters per band.
 * Append writes a batch of pages and updates the matching band counters in one transaction.
 * ReadNextBatch and ScanBand read rows back per band in id order, and MarkDispatched and
 * SetReconciledThrough move the cursor columns forward. Writes go through one connection under a
 * write lock and reads through a second connection under a separate read lock, so readers never
 * wait for a writer's lock. Each public method checks disposal before and after taking its lock,
 * and Dispose takes both locks before it closes anything.
 */
using Dalrotix.Core.Uris;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.Crawler.Frontier;

/// <summary>
/// One frontier entry as read back from the log: the page plus its assigned urgency band and DB id.
/// </summary>
/// <param name="Id">The SQLite rowid, the resume cursor for batched reads.</param>
/// <param name="Band">The urgency band (0 highest).</param>
/// <param name="Page">The page queued for crawling.</param>
public readonly record struct FrontierEntry(long Id, int Band, PageToCrawl Page);

/// <summary>
/// The durable frontier log: an append-only, disk-backed log (<c>frontier_log.db</c>) of every page
/// the crawl queues, with one cursor per band.
/// </summary>
/// <remarks>
/// Every queued page is appended here, so the whole frontier survives a process kill.
/// </remarks>
public sealed class FrontierLogStore : System.IDisposable
{
    /// <summary>The log file name, under the shared per-site <c>cache</c> subdirectory.</summary>
    public const string DatabaseName = "frontier_log.db";

    /// <summary>
    /// Number of committed Append batches between automatic passive checkpoints, so the 32nd, 64th
    /// and later batches each trigger one. Only Append advances this count; cursor updates do not.
    /// </summary>
    private const int CheckpointEveryAppendBatches = 32;

    /// <summary>
    /// ReadEntry reads these columns by ordinal (Id 0, Band 1, UriHash 2, up to RetryCount 23), so
    /// inserting or reordering a name here shifts every index there.
    /// </summary>
    private const string SelectColumns =
        "Id, Band, UriHash, Url, Source, CrawlSource, RedirectType, ParentUrl, SitemapUrlHash,\r\n" +
        "IsSubDomain, RedirectLoop, RedirectedToUrl, RedirectedToHash,\r\n" +
        "RedirectedFromUrl, RedirectedFromHash, ExpectedLanguage,\r\n" +
        "IsRoot, IsInternal, IsNofollow, CrawlDepth, RedirectPosition,\r\n" +
        "IsRetry, RetryAfter, RetryCount";

    /// <summary>
    /// Runs on every open and is idempotent. AUTOINCREMENT keeps ids strictly increasing and never
    /// reused, which the per-band cursors rely on. The (Band, Id) index serves the per-band range
    /// queries ordered by id. FrontierCursor holds one row per band keyed by Band, with every
    /// counter starting at 0.
    /// </summary>
    private static readonly string SchemaSql =
        "CREATE TABLE IF NOT EXISTS FrontierLog (\r\n" +
        "    Id                 INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
        "    Band               INTEGER NOT NULL,\r\n" +
        "    UriHash            INTEGER NOT NULL,\r\n" +
        "    Url                TEXT,\r\n" +
        "    Source             INTEGER,\r\n" +
        "    CrawlSource        INTEGER,\r\n" +
        "    RedirectType       INTEGER,\r\n" +
        "    ParentUrl          TEXT,\r\n" +
        "    SitemapUrlHash     INTEGER,\r\n" +
        "    IsSubDomain        INTEGER,\r\n" +
        "    RedirectLoop       INTEGER,\r\n" +
        "    RedirectedToUrl    TEXT,\r\n" +
        "    RedirectedToHash   INTEGER,\r\n" +
        "    RedirectedFromUrl  TEXT,\r\n" +
        "    RedirectedFromHash INTEGER,\r\n" +
        "    ExpectedLanguage   TEXT,\r\n" +
        "    IsRoot             INTEGER,\r\n" +
        "    IsInternal         INTEGER,\r\n" +
        "    IsNofollow         INTEGER,\r\n" +
        "    CrawlDepth         INTEGER,\r\n" +
        "    RedirectPosition   INTEGER,\r\n" +
        "    IsRetry            INTEGER,\r\n" +
        "    RetryAfter         REAL,\r\n" +
        "    RetryCount         INTEGER\r\n" +
        ");\r\n" +
        "CREATE INDEX IF NOT EXISTS idx_FrontierLog_Band_Id ON FrontierLog (Band, Id);\r\n" +
        "CREATE TABLE IF NOT EXISTS FrontierCursor (\r\n" +
        "    Band                INTEGER PRIMARY KEY,\r\n" +
        "    DispatchedThroughId INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    ReconciledThroughId INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    AppendedCount       INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    DispatchedCount     INTEGER NOT NULL DEFAULT 0,\r\n" +
        "    HtmlPendingCount    INTEGER NOT NULL DEFAULT 0\r\n" +
        ") WITHOUT ROWID;";

    /// <summary>
    /// Id is left out so SQLite assigns the next id. Every parameter name here must match one added
    /// in Append.
    /// </summary>
    private static readonly string InsertSql =
        "INSERT INTO FrontierLog\r\n" +
        "(Band, UriHash, Url, Source, CrawlSource, RedirectType, ParentUrl, SitemapUrlHash,\r\n" +
        " IsSubDomain, RedirectLoop, RedirectedToUrl, RedirectedToHash,\r\n" +
        " RedirectedFromUrl, RedirectedFromHash, ExpectedLanguage,\r\n" +
        " IsRoot, IsInternal, IsNofollow, CrawlDepth, RedirectPosition,\r\n" +
        " IsRetry, RetryAfter, RetryCount)\r\n" +
        "VALUES\r\n" +
        "(@Band, @UriHash, @Url, @Source, @CrawlSource, @RedirectType, @ParentUrl, @SitemapUrlHash,\r\n" +
        " @IsSubDomain, @RedirectLoop, @RedirectedToUrl, @RedirectedToHash,\r\n" +
        " @RedirectedFromUrl, @RedirectedFromHash, @ExpectedLanguage,\r\n" +
        " @IsRoot, @IsInternal, @IsNofollow, @CrawlDepth, @RedirectPosition,\r\n" +
        " @IsRetry, @RetryAfter, @RetryCount);";

    /// <summary>
    /// Used for all mutations and checkpoints, and only while _writeLock is held.
    /// </summary>
    private readonly SqliteConnection _writeConnection;
    /// <summary>
    /// Used for all queries, and only while _readLock is held. WAL mode lets these reads proceed
    /// while the write connection has a transaction open.
    /// </summary>
    private readonly SqliteConnection _readConnection;
    private readonly Serilog.ILogger _logger;
    private readonly System.Threading.Lock _writeLock = new();
    private readonly System.Threading.Lock _readLock = new();
    /// <summary>
    /// Only read and written under _writeLock. It is reset to 0 each time an automatic checkpoint
    /// runs.
    /// </summary>
    private int _appendBatchesSinceCheckpoint;
    /// <summary>
    /// Volatile so the unlocked early check in each method sees a Dispose from another thread. The
    /// value is rechecked after the lock is taken.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Gets the path of the frontier log file relative to a crawl data directory.
    /// </summary>
    public static string DatabasePath => Path.Combine("cache", DatabaseName);

    /// <summary>
    /// Initializes a new instance of the <see cref="FrontierLogStore"/> class, creating the schema if needed.
    /// </summary>
    /// <param name="dataDirectoryPath">The crawl data directory (the parent of the <c>cache</c> subdirectory).</param>
    /// <param name="logger">The logger.</param>
    public FrontierLogStore(string dataDirectoryPath, Serilog.ILogger? logger = null)
    {
        // With no logger, _logger stays null despite the suppression, so every use of it goes
        // through ?.
        _logger = logger?.ForContext(GetType())!;

        // CreateDirectory does nothing when the directory already exists, so reopening a data
        // directory works.
        var cacheDirectory = Path.Combine(dataDirectoryPath, "cache");
        Directory.CreateDirectory(cacheDirectory);
        var dbPath = Path.Combine(cacheDirectory, DatabaseName);

        // The file is created if it is missing.
        _writeConnection = new SqliteConnection($"Data Source={dbPath}");
        try
        {
            _writeConnection.Open();
            ConfigurePragmas(_writeConnection);

            using (var cmd = _writeConnection.CreateCommand())
            {
                cmd.CommandText = SchemaSql;
                // SchemaSql holds several statements, and all of them run in this single call.
                cmd.ExecuteNonQuery();
            }

            using (var cmd = _writeConnection.CreateCommand())
            {
                // OR IGNORE keeps the cursor rows and counters of an existing log when it is
                // reopened; only bands with no row get one, starting at zeros. A band without a
                // row here would make the counter UPDATEs in Append and MarkDispatched match
                // nothing.
                cmd.CommandText = "INSERT OR IGNORE INTO FrontierCursor (Band) VALUES (@Band)";
                var band = cmd.Parameters.Add("@Band", SqliteType.Integer);
                cmd.Prepare();
                foreach (var bandNumber in FrontierBands.All)
                {
                    band.Value = bandNumber;
                    cmd.ExecuteNonQuery();
                }
            }

            // Opened only after the schema exists, so its queries never see a missing table.
            _readConnection = new SqliteConnection($"Data Source={dbPath}");
            _readConnection.Open();
            ConfigurePragmas(_readConnection);
        }
        catch
        {
            // If the failure came before the read connection was created, the field is still null,
            // which the ?. handles.
            _readConnection?.Dispose();
            _writeConnection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Appends a batch of pages to the end of the log and advances each band's appended and
    /// HTML-pending counters by the pages of that band.
    /// </summary>
    /// <param name="pages">The pages to append.</param>
    public void Append(IReadOnlyList<PageToCrawl> pages)
    {
        // Returns before the disposal check, so an empty or null batch on a disposed store does
        // not throw.
        if (pages == null || pages.Count == 0)
            return;

        ThrowIfDisposed();
        using var scope = _writeLock.EnterScope();

        // The store may have been disposed while waiting for the lock; bail without
        // touching the now-disposed connection in that case.
        ThrowIfDisposed();
        // Rows and counter updates commit together or not at all. If anything throws before
        // Commit, disposing the transaction rolls the whole batch back. One transaction per batch
        // also avoids a separate commit per row.
        using (var transaction = _writeConnection.BeginTransaction())
        {
            using (var cmd = _writeConnection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = InsertSql;

                var bandP = cmd.Parameters.Add("@Band", SqliteType.Integer);
                var uriHashP = cmd.Parameters.Add("@UriHash", SqliteType.Integer);
                var urlP = cmd.Parameters.Add("@Url", SqliteType.Text);
                var sourceP = cmd.Parameters.Add("@Source", SqliteType.Integer);
                var crawlSourceP = cmd.Parameters.Add("@CrawlSource", SqliteType.Integer);
                var redirectTypeP = cmd.Parameters.Add("@RedirectType", SqliteType.Integer);
                var parentUrlP = cmd.Parameters.Add("@ParentUrl", SqliteType.Text);
                var sitemapHashP = cmd.Parameters.Add("@SitemapUrlHash", SqliteType.Integer);
                var subDomainP = cmd.Parameters.Add("@IsSubDomain", SqliteType.Integer);
                var loopP = cmd.Parameters.Add("@RedirectLoop", SqliteType.Integer);
                var redirToUrlP = cmd.Parameters.Add("@RedirectedToUrl", SqliteType.Text);
                var redirToHashP = cmd.Parameters.Add("@RedirectedToHash", SqliteType.Integer);
                var redirFromUrlP = cmd.Parameters.Add("@RedirectedFromUrl", SqliteType.Text);
                var redirFromHashP = cmd.Parameters.Add("@RedirectedFromHash", SqliteType.Integer);
                var languageP = cmd.Parameters.Add("@ExpectedLanguage", SqliteType.Text);
                var rootP = cmd.Parameters.Add("@IsRoot", SqliteType.Integer);
                var internalP = cmd.Parameters.Add("@IsInternal", SqliteType.Integer);
                var nofollowP = cmd.Parameters.Add("@IsNofollow", SqliteType.Integer);
                var depthP = cmd.Parameters.Add("@CrawlDepth", SqliteType.Integer);
                var positionP = cmd.Parameters.Add("@RedirectPosition", SqliteType.Integer);
                var isRetryP = cmd.Parameters.Add("@IsRetry", SqliteType.Integer);
                var retryAfterP = cmd.Parameters.Add("@RetryAfter", SqliteType.Real);
                var retryCountP = cmd.Parameters.Add("@RetryCount", SqliteType.Integer);
                // Prepared once and reused for every row; only the parameter values change per
                // page.
                cmd.Prepare();

                foreach (var page in pages)
                {
                    // Uses the same FrontierBands.FromDepth call as CountPerBand, so each row's
                    // band matches the counter it adds to.
                    bandP.Value = FrontierBands.FromDepth(page.CrawlDepth);
                    uriHashP.Value = page.UriHash;
                    // Null strings are bound as DBNull.Value, so the column holds SQL NULL, which
                    // ReadEntry turns back into null.
                    urlP.Value = (object?)page.Url ?? System.DBNull.Value;
                    // Enums are stored as their integer values and cast back in ReadEntry, so
                    // renumbering an enum changes what stored rows mean.
                    sourceP.Value = (int)page.Source;
                    crawlSourceP.Value = (int)page.CrawlSource;
                    redirectTypeP.Value = (int)page.RedirectType;
                    parentUrlP.Value = (object?)page.ParentUrl ?? System.DBNull.Value;
                    sitemapHashP.Value = page.SitemapUrlHash;
                    // Booleans are stored as 1 or 0. ReadEntry treats any non-zero value as true.
                    subDomainP.Value = page.IsSubDomain ? 1 : 0;
                    loopP.Value = page.RedirectLoop ? 1 : 0;
                    redirToUrlP.Value = (object?)page.RedirectedToUrl ?? System.DBNull.Value;
                    redirToHashP.Value = page.RedirectedToHash;
                    redirFromUrlP.Value = (object?)page.RedirectedFromUrl ?? System.DBNull.Value;
                    redirFromHashP.Value = page.RedirectedFromHash;
                    languageP.Value = (object?)page.ExpectedLanguage ?? System.DBNull.Value;
                    rootP.Value = page.IsRoot ? 1 : 0;
                    internalP.Value = page.IsInternal ? 1 : 0;
                    nofollowP.Value = page.IsNofollow ? 1 : 0;
                    depthP.Value = page.CrawlDepth;
                    positionP.Value = page.RedirectPosition;
                    isRetryP.Value = page.IsRetry ? 1 : 0;
                    // The decimal goes through double to fit the REAL column, and ReadEntry casts
                    // it back, so the round trip keeps only double precision.
                    retryAfterP.Value = (double)page.RetryAfter;
                    retryCountP.Value = page.RetryCount;
                    cmd.ExecuteNonQuery();
                }
            }

            // Every appended page counts towards its band's appended counter, and only internal
            // HTML pages feed the HTML-pending counter.
            using (var cmd = _writeConnection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText =
                    "UPDATE FrontierCursor\r\n" +
                    "SET AppendedCount = AppendedCount + @Appended,\r\n" +
                    "    HtmlPendingCount = HtmlPendingCount + @Html\r\n" +
                    "WHERE Band = @Band";
                var appendedP = cmd.Parameters.Add("@Appended", SqliteType.Integer);
                var htmlP = cmd.Parameters.Add("@Html", SqliteType.Integer);
                var bandP = cmd.Parameters.Add("@Band", SqliteType.Integer);
                cmd.Prepare();

                // One UPDATE per band present in the batch. For example, three pages in bands 0, 0
                // and 1, with one internal HTML page in band 0, give band 0 (+2 appended, +1 HTML)
                // and band 1 (+1, +0).
                foreach (var (band, counts) in CountPerBand(pages))
                {
                    appendedP.Value = counts.Appended;
                    htmlP.Value = counts.Html;
                    bandP.Value = band;
                    cmd.ExecuteNonQuery();
                }
            }

            transaction.Commit();

            // Counted only after a successful Commit, so a failed batch does not move the
            // schedule. PASSIVE does not wait for readers, so it may fold only part of the WAL.
            if (++_appendBatchesSinceCheckpoint >= CheckpointEveryAppendBatches)
            {
                _appendBatchesSinceCheckpoint = 0;
                ExecuteCheckpoint("PASSIVE");
            }
        }
    }

    /// <summary>
    /// Reads up to <paramref name="limit"/> entries of a band at ids strictly greater than
    /// <paramref name="afterId"/>, in id order.
    /// </summary>
    /// <param name="band">The band to read.</param>
    /// <param name="afterId">The cursor position (exclusive).</param>
    /// <param name="limit">The maximum number of entries to read.</param>
    /// <returns>The batch of entries, and the id to pass as the next call's <paramref name="afterId"/>.</returns>
    public FrontierReadBatch ReadNextBatch(int band, long afterId, int limit)
    {
        ThrowIfDisposed();
        // The initial capacity is capped at 256 so a large limit does not preallocate a huge list.
        // A negative limit makes this constructor throw.
        var entries = new List<FrontierEntry>(System.Math.Min(limit, 256));

        using (var scope = _readLock.EnterScope())
        {
            ThrowIfDisposed();
            using var cmd = _readConnection.CreateCommand();
            cmd.CommandText =
                $"SELECT {SelectColumns} " +
                "FROM FrontierLog WHERE Band = @Band AND Id > @AfterId ORDER BY Id LIMIT @Limit";
            cmd.Parameters.AddWithValue("@Band", band);
            cmd.Parameters.AddWithValue("@AfterId", afterId);
            cmd.Parameters.AddWithValue("@Limit", limit);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                entries.Add(ReadEntry(reader));
        }

        // Hashes are filled outside the read lock, on page data already copied out of the reader.
        foreach (var entry in entries)
            entry.Page.FillUrisAndUriHashes();

        // The cursor is the last id returned, or afterId unchanged when nothing was found, so the
        // caller can poll again with the same value. For example, afterId 100 with rows 101, 105
        // and 110 returns 110.
        var newCursor = entries.Count > 0 ? entries[entries.Count - 1].Id : afterId;
        return new FrontierReadBatch(entries, newCursor);
    }

    /// <summary>
    /// Records that a band's dispatcher has handed pages with ids up to <paramref name="throughId"/>
    /// to the crawl engine, and advances the band's dispatched counters by the dequeue deltas.
    /// </summary>
    public void MarkDispatched(int band, long throughId, long dispatchedCount, long htmlDispatchedCount)
    {
        ThrowIfDisposed();
        using var scope = _writeLock.EnterScope();
        ThrowIfDisposed();

        using var cmd = _writeConnection.CreateCommand();
        // DispatchedThroughId is assigned, not compared, so passing a smaller id moves it back.
        // The counts are deltas added to DispatchedCount and subtracted from HtmlPendingCount. For
        // example, 5 dispatched with 3 HTML changes HtmlPendingCount from 10 to 7.
        cmd.CommandText =
            "UPDATE FrontierCursor\r\n" +
            "SET DispatchedThroughId = @ThroughId,\r\n" +
            "    DispatchedCount = DispatchedCount + @Dispatched,\r\n" +
            "    HtmlPendingCount = HtmlPendingCount - @Html\r\n" +
            "WHERE Band = @Band";
        cmd.Parameters.AddWithValue("@ThroughId", throughId);
        cmd.Parameters.AddWithValue("@Dispatched", dispatchedCount);
        cmd.Parameters.AddWithValue("@Html", htmlDispatchedCount);
        cmd.Parameters.AddWithValue("@Band", band);
        // Runs as a single autocommit statement, outside any transaction. An unknown band matches
        // no row and is silently ignored.
        cmd.ExecuteNonQuery();
    }

    /// <summary>Records that startup reconciliation has proven a band settled through an id.</summary>
    public void SetReconciledThrough(int band, long throughId)
    {
        ThrowIfDisposed();
        using var scope = _writeLock.EnterScope();
        ThrowIfDisposed();

        using var cmd = _writeConnection.CreateCommand();
        // Overwrites the value rather than comparing it, and silently does nothing for a band with
        // no row.
        cmd.CommandText = "UPDATE FrontierCursor SET ReconciledThroughId = @ThroughId WHERE Band = @Band";
        cmd.Parameters.AddWithValue("@ThroughId", throughId);
        cmd.Parameters.AddWithValue("@Band", band);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Gets every band's cursor state.</summary>
    public IReadOnlyDictionary<int, FrontierCursorState> GetCursors()
    {
        ThrowIfDisposed();
        var cursors = new Dictionary<int, FrontierCursorState>();

        using (var scope = _readLock.EnterScope())
        {
            ThrowIfDisposed();
            using var cmd = _readConnection.CreateCommand();
            cmd.CommandText =
                "SELECT Band, DispatchedThroughId, ReconciledThroughId, AppendedCount, DispatchedCount, HtmlPendingCount\r\n" +
                "FROM FrontierCursor";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Keyed by band, and built from the columns in the selected order:
                // DispatchedThroughId, ReconciledThroughId, AppendedCount, DispatchedCount and
                // HtmlPendingCount.
                cursors[reader.GetInt32(0)] = new FrontierCursorState(
                    reader.GetInt64(1),
                    reader.GetInt64(2),
                    reader.GetInt64(3),
                    reader.GetInt64(4),
                    reader.GetInt64(5));
            }
        }

        return cursors;
    }

    /// <summary>
    /// Visits every entry of a band with ids in the range (<paramref name="afterId"/>,
    /// <paramref name="throughId"/>], in id order, on the read connection.
    /// </summary>
    public void ScanBand(int band, long afterId, long throughId, System.Action<FrontierEntry> visitor)
    {
        ThrowIfDisposed();
        // The read lock stays held for the whole scan, including every visitor call, so other
        // threads' reads and Dispose wait until the scan returns.
        using var scope = _readLock.EnterScope();
        ThrowIfDisposed();
        using var cmd = _readConnection.CreateCommand();
        // Both ends of the range are applied, so afterId 10 and throughId 20 visit ids 11 through
        // 20. Unlike ReadNextBatch, this method does not call FillUrisAndUriHashes on the pages.
        cmd.CommandText =
            $"SELECT {SelectColumns} " +
            "FROM FrontierLog WHERE Band = @Band AND Id > @AfterId AND Id <= @ThroughId ORDER BY Id";
        cmd.Parameters.AddWithValue("@Band", band);
        cmd.Parameters.AddWithValue("@AfterId", afterId);
        cmd.Parameters.AddWithValue("@ThroughId", throughId);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            visitor(ReadEntry(reader));
    }

    /// <summary>Runs a passive WAL checkpoint: folds as many pages as possible into the main file.</summary>
    public void Checkpoint()
    {
        ThrowIfDisposed();
        using var scope = _writeLock.EnterScope();
        ThrowIfDisposed();
        ExecuteCheckpoint("PASSIVE");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Quick exit without locking. The value is checked again after both locks are held, since
        // another thread may have disposed in between.
        if (_disposed)
            return;

        // Takes the read lock, then the write lock. Every other method takes only one of the two,
        // so this order cannot deadlock with them.
        using var readScope = _readLock.EnterScope();
        using var writeScope = _writeLock.EnterScope();

        if (_disposed)
            return;
        // Set before the connections close, so threads that were waiting on either lock see it
        // once they get the lock and throw ObjectDisposedException.
        _disposed = true;

        _readConnection.Close();
        _readConnection.Dispose();

        // Truncate the WAL on the way out. Failures are logged and swallowed.
        try
        {
            // TRUNCATE folds the WAL back into the main file and resets the WAL to zero bytes.
            // Only a SqliteException is caught here.
            ExecuteCheckpoint("TRUNCATE");
        }
        catch (SqliteException ex)
        {
            _logger?.Warning(ex, "WAL truncate checkpoint failed; data is still durable in the WAL");
        }

        _writeConnection.Close();
        _writeConnection.Dispose();
    }

    private void ExecuteCheckpoint(string mode)
    {
        using var cmd = _writeConnection.CreateCommand();
        cmd.CommandText = $"PRAGMA wal_checkpoint({mode});";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// cache_size is negative, so it counts KiB: 20480 KiB is 20 MiB per connection. busy_timeout
    /// waits up to 10000 ms for a lock held by another connection before failing. With WAL,
    /// synchronous=NORMAL skips the sync on each commit, so a power loss can drop the latest
    /// commits but does not corrupt the file.
    /// </summary>
    private static void ConfigurePragmas(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            "PRAGMA journal_mode=WAL;\r\n" +
            "PRAGMA synchronous=NORMAL;\r\n" +
            "PRAGMA cache_size=-20480;\r\n" +
            "PRAGMA busy_timeout=10000;\r\n" +
            "PRAGMA temp_store=MEMORY;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads by ordinal in SelectColumns order. Nullable hash columns become 0 and nullable text
    /// becomes null. Boolean and integer columns are read without null checks because Append always
    /// writes them.
    /// </summary>
    private static FrontierEntry ReadEntry(SqliteDataReader reader)
    {
        var page = new PageToCrawl
        {
            UriHash = reader.GetInt64(2),
            Url = reader.IsDBNull(3) ? null : reader.GetString(3),
            Source = (Uris.UriSource)reader.GetInt32(4),
            CrawlSource = (CrawlSource)reader.GetInt32(5),
            RedirectType = (WebsiteAuditor.Urls.RedirectType)reader.GetInt32(6),
            ParentUrl = reader.IsDBNull(7) ? null : reader.GetString(7),
            SitemapUrlHash = reader.IsDBNull(8) ? 0L : reader.GetInt64(8),
            IsSubDomain = reader.GetInt32(9) != 0,
            RedirectLoop = reader.GetInt32(10) != 0,
            RedirectedToUrl = reader.IsDBNull(11) ? null : reader.GetString(11),
            RedirectedToHash = reader.IsDBNull(12) ? 0L : reader.GetInt64(12),
            RedirectedFromUrl = reader.IsDBNull(13) ? null : reader.GetString(13),
            RedirectedFromHash = reader.IsDBNull(14) ? 0L : reader.GetInt64(14),
            ExpectedLanguage = reader.IsDBNull(15) ? null : reader.GetString(15),
            IsRoot = reader.GetInt32(16) != 0,
            IsInternal = reader.GetInt32(17) != 0,
            IsNofollow = reader.GetInt32(18) != 0,
            CrawlDepth = reader.GetInt32(19),
            RedirectPosition = reader.GetInt32(20),
            IsRetry = reader.GetInt32(21) != 0,
            RetryAfter = (decimal)reader.GetDouble(22),
            RetryCount = reader.GetInt32(23)
        };

        // Ordinal 0 is the row id and ordinal 1 is the stored band. The band is not recomputed
        // from depth.
        return new FrontierEntry(reader.GetInt64(0), reader.GetInt32(1), page);
    }

    /// <summary>
    /// A band not yet in the dictionary starts from the default tuple (0, 0). For example, two
    /// pages in band 2, one of them HTML, give (2, 1).
    /// </summary>
    private static Dictionary<int, (long Appended, long Html)> CountPerBand(IReadOnlyList<PageToCrawl> pages)
    {
        var counts = new Dictionary<int, (long Appended, long Html)>();
        foreach (var page in pages)
        {
            var band = FrontierBands.FromDepth(page.CrawlDepth);
            // A page counts as HTML-pending only if it is internal and its Source passes
            // IsHtmlSource. Every other page adds only to Appended.
            var html = page.IsInternal && page.Source.IsHtmlSource();
            counts.TryGetValue(band, out var current);
            counts[band] = (current.Appended + 1, current.Html + (html ? 1 : 0));
        }
        return counts;
    }

    private void ThrowIfDisposed()
    {
        // Throws ObjectDisposedException once Dispose has set the flag.
        System.ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
