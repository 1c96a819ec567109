/*
 * Keeps the crawl scheduler's page queue in a SQLite file under a "cache" folder, in two tables:
 * PageToCrawl, the live queue that batches are fetched from, and QueuedPageToCrawl, a snapshot
 * that also holds retry fields and that SyncQueueSnapshot moves into the live queue. Writes use
 * one connection under _writeLock and reads use a second connection under _readLock; both run in
 * WAL mode, so a read can proceed while a write commits. FetchNextBatch returns up to 1000 rows,
 * ordered by depth or by insertion time, together with a remaining count that is measured only now
 * and then and decremented in memory between measurements. Several of the methods that change the
 * queue invalidate that cached count. On resume, SyncWithAuditDatabase attaches the audit database
 * and drops pages already saved there, and Dispose closes both connections after taking the locks
 * that guard them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Crawler.PageScheduler
{
    public sealed class PageSchedulerQueueSqliteCache : IDisposable
    {
        /// <summary>
        /// A relative path, "cache" plus the file name, without the data directory that the
        /// constructor puts in front of it.
        /// </summary>
        public static string DatabasePath => Path.Combine("cache", DatabaseName);

        /// <summary>
        /// Remaining is the count for the fetch's depth range, taken before the batch was read.
        /// RemainingIsMeasured is true when that count came from a full COUNT query on this call,
        /// and false when it is the cached value decremented in memory. After disposal the result
        /// is an empty list, 0 and true.
        /// </summary>
        public readonly record struct FetchResult(List<PageToCrawl> Pages, int Remaining, bool RemainingIsMeasured);

        /// <summary>
        /// Used both as the LIMIT of each fetch query and as the interval between progress reports
        /// in LoadScheduledUriHashes.
        /// </summary>
        private const int FetchBatchSize = 1000;
        /// <summary>
        /// A measuring call resets the counter to 0, and each cached call then adds 1. Once the
        /// counter reaches 20 the next call measures again, so each cycle is one measured fetch
        /// followed by 20 cached ones.
        /// </summary>
        private const int RemainingCountRefreshFetches = 20;
        public const string DatabaseName = "page_scheduler_cache.db";
        /// <summary>
        /// A delete of 600 hashes runs as three statements of 250, 250 and 100 parameters, all
        /// inside the caller's transaction.
        /// </summary>
        private const int DeleteChunkSize = 250;

        /// <summary>
        /// The read connection serves fetches and counts; the write connection serves every insert,
        /// delete, ATTACH and checkpoint.
        /// </summary>
        private readonly SqliteConnection _readConnection;
        private readonly SqliteConnection _writeConnection;
        private readonly Lock _readLock = new();
        private readonly Lock _writeLock = new();
        /// <summary>
        /// Lock order used here: _fetchLock before _remainingCountLock and _readLock, and
        /// _remainingCountLock before _readLock, because a recount calls GetRemainingCount while
        /// holding it. Dispose takes _fetchLock, then _readLock, then _writeLock.
        /// </summary>
        private readonly Lock _fetchLock = new();
        private readonly Lock _remainingCountLock = new();
        private readonly ILogger _logger;

        // when true, saving a queue snapshot keeps the rows already in the snapshot
        // when false, the snapshot is cleared before the new rows are written

        public bool RetainSnapshotUntilCommitted { get; set; } = false;

        // Cached value of the (full) queue size, which drives the crawl progress bar. The true count requires
        // a full scan of the queue which leaves the read connection busy on the WAL for its whole duration,
        // so the count is re-measured on only 1 fetch in RemainingCountRefreshFetches and decremented in
        // memory in between. Guarded by _remainingCountLock: the dispatch thread fetches (_fetchLock) while
        // the Scheduler main thread mutates (_writeLock).
        private bool _remainingCountValid;
        /// <summary>
        /// These are the depth bounds the cached count was measured for. A fetch with different
        /// bounds forces a recount.
        /// </summary>
        private int _remainingCountMinDepth;
        private int _remainingCountMaxDepth;
        private int _remainingCount;
        /// <summary>
        /// Counts the fetches served from the cached value since the last full count.
        /// </summary>
        private int _fetchesSinceRecount;

        // Set at Dispose entry; the public methods check it at entry and silently return instead of
        // using connections that are being closed.
        private bool _disposed;

        // Single-claim guard: only the first Dispose() call tears down the connections.
        private int _disposeClaimed;

        /// <summary>
        /// Opens the write connection first so that it creates the schema before the read
        /// connection opens. The tables are created with IF NOT EXISTS, so a queue left by an
        /// earlier run is reused as it is.
        /// </summary>
        public PageSchedulerQueueSqliteCache(string dataDirectoryPath, ILogger logger = null)
        {
            // The logger is optional; every log call uses ?. so a null logger simply turns logging
            // off.
            _logger = logger?.ForContext(GetType());

            var cacheFolder = Path.Combine(dataDirectoryPath, "cache");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(cacheFolder);

            var databasePath = Path.Combine(cacheFolder, DatabaseName);
            var connectionString = $"Data Source={databasePath}";

            _writeConnection = new SqliteConnection(connectionString);
            _writeConnection.Open();
            ConfigurePragmas(_writeConnection);
            CreateSchema();

            _readConnection = new SqliteConnection(connectionString);
            _readConnection.Open();
            ConfigurePragmas(_readConnection);
        }

        /// <summary>
        /// Inserts the whole array in one transaction through a single prepared command whose
        /// parameter values change per row. INSERT OR IGNORE skips any page whose UriHash is
        /// already queued, so the first row and its Scheduled time are kept. The cached remaining
        /// count is left untouched. If a row throws, Commit is never reached and disposing the
        /// transaction discards the whole batch.
        /// </summary>
        public void InsertPages(PageToCrawl[] pages)
        {
            if (_disposed) return;

            if (pages == null || pages.Length == 0) return;

            using var _ = _writeLock.EnterScope();

            using var transaction = _writeConnection.BeginTransaction();
            using var cmd = _writeConnection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = InsertPageToCrawlSql;

            // The parameter names must match InsertPageToCrawlSql; SetPageToCrawlParameters fills
            // them for each page.
            var pUriHash = cmd.Parameters.Add("@UriHash", SqliteType.Integer);
            var pUrl = cmd.Parameters.Add("@Url", SqliteType.Text);
            var pSource = cmd.Parameters.Add("@Source", SqliteType.Integer);
            var pCrawlSource = cmd.Parameters.Add("@CrawlSource", SqliteType.Integer);
            var pRedirectType = cmd.Parameters.Add("@RedirectType", SqliteType.Integer);
            var pParentUrl = cmd.Parameters.Add("@ParentUrl", SqliteType.Text);
            var pSitemapUrlHash = cmd.Parameters.Add("@SitemapUrlHash", SqliteType.Integer);
            var pIsSubDomain = cmd.Parameters.Add("@IsSubDomain", SqliteType.Integer);
            var pRedirectLoop = cmd.Parameters.Add("@RedirectLoop", SqliteType.Integer);
            var pRedirectedToUrl = cmd.Parameters.Add("@RedirectedToUrl", SqliteType.Text);
            var pRedirectedToHash = cmd.Parameters.Add("@RedirectedToHash", SqliteType.Integer);
            var pRedirectedFromUrl = cmd.Parameters.Add("@RedirectedFromUrl", SqliteType.Text);
            var pRedirectedFromHash = cmd.Parameters.Add("@RedirectedFromHash", SqliteType.Integer);
            var pExpectedLanguage = cmd.Parameters.Add("@ExpectedLanguage", SqliteType.Text);
            var pIsRoot = cmd.Parameters.Add("@IsRoot", SqliteType.Integer);
            var pIsInternal = cmd.Parameters.Add("@IsInternal", SqliteType.Integer);
            var pIsNofollow = cmd.Parameters.Add("@IsNofollow", SqliteType.Integer);
            var pCrawlDepth = cmd.Parameters.Add("@CrawlDepth", SqliteType.Integer);
            var pRedirectPosition = cmd.Parameters.Add("@RedirectPosition", SqliteType.Integer);
            cmd.Prepare();

            foreach (var page in pages)
            {
                SetPageToCrawlParameters(page, pUriHash, pUrl, pSource, pCrawlSource, pRedirectType,
                    pParentUrl, pSitemapUrlHash, pIsSubDomain, pRedirectLoop, pRedirectedToUrl,
                    pRedirectedToHash, pRedirectedFromUrl, pRedirectedFromHash, pExpectedLanguage,
                    pIsRoot, pIsInternal, pIsNofollow, pCrawlDepth, pRedirectPosition);
                cmd.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Only reads rows. They stay in PageToCrawl until DeletePages removes them, and until then
        /// the same query keeps returning them.
        /// </summary>
        public FetchResult FetchNextBatch(int startCrawlDepth, bool firstInFirstOut)
        {
            // _fetchLock orders FetchNextBatch calls; _readLock guards the shared read connection.
            //
            // Scheduled column: not read back into PageToCrawl, only used as the FIFO sort key.
            //
            if (_disposed)
            {
                return new FetchResult(new List<PageToCrawl>(), 0, true);
            }

            // A bound of 0 or less is left out of the SQL, so that side of the depth range is
            // unbounded.
            var (minDepth, maxDepth) = SchedulerCrawlStageHelper.MinAnMaxDepthRange(startCrawlDepth);
            List<PageToCrawl> pages;
            int remaining;
            bool remainingIsMeasured;

            using (_fetchLock.EnterScope())
            {
                // before anything, get remaining count
                (remaining, remainingIsMeasured) = GetRemainingCountAmortised(minDepth, maxDepth);

                // The count is taken before this read, so Remaining includes the rows that this
                // batch returns.
                using (_readLock.EnterScope())
                {
                    pages = new List<PageToCrawl>();

                    using var cmd = _readConnection.CreateCommand();
                    // startCrawlDepth > 500000000 explicitly requests a FIFO query
                    var useFifo = firstInFirstOut || startCrawlDepth > PageToCrawl.DefaultSitemapDepth;
                    // FIFO order sorts by the Scheduled insertion timestamp; otherwise rows come
                    // shallowest depth first. Both orders fall back to UriHash, so the result is
                    // deterministic.
                    cmd.CommandText = BuildFetchSql(minDepth, maxDepth, useFifo);
                    // Parameters are added under the same conditions that BuildDepthWhereClause
                    // uses to reference them, so the two must change together.
                    if (minDepth > 0)
                        cmd.Parameters.AddWithValue("@MinDepth", minDepth);
                    if (maxDepth > 0)
                        cmd.Parameters.AddWithValue("@MaxDepth", maxDepth);

                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        pages.Add(ReadPageToCrawl(reader));
                    }
                }

                // account for rows leaving the queue so the cached remaining count stays approximately current
                ReduceCachedRemainingCount(pages.Count);
            }

            // This per-page work runs after all locks are released, so it does not hold up other
            // readers or a concurrent Dispose.
            foreach (var page in pages)
            {
                page.FillUrisAndUriHashes();
            }

            return new FetchResult(pages, remaining, remainingIsMeasured);
        }

        /// <summary>
        /// Example: the first call for bounds (1, 3) counts 5000 rows and returns (5000, true). The
        /// fetch returns 1000 rows, which lowers the cache to 4000, and the next call returns
        /// (4000, false). A cached value of zero or less always triggers a real count, so a zero is
        /// only ever reported as measured. The full count runs while _remainingCountLock is held.
        /// </summary>
        private (int Remaining, bool Measured) GetRemainingCountAmortised(int minDepth, int maxDepth)
        {
            using (_remainingCountLock.EnterScope())
            {
                var boundsMatch = _remainingCountValid
                    && _remainingCountMinDepth == minDepth
                    && _remainingCountMaxDepth == maxDepth;

                // full scan: bounds changed, refresh counter exhausted, or the cached value has drifted to zero
                if (!boundsMatch
                    || _fetchesSinceRecount >= RemainingCountRefreshFetches
                    || _remainingCount <= 0)
                {
                    _remainingCount = GetRemainingCount(minDepth, maxDepth);
                    _remainingCountMinDepth = minDepth;
                    _remainingCountMaxDepth = maxDepth;
                    _remainingCountValid = true;
                    _fetchesSinceRecount = 0;
                    return (_remainingCount, true);
                }

                _fetchesSinceRecount++;
                return (_remainingCount, false);
            }
        }

        /// <summary>
        /// The value is clamped at 0. If the cache was invalidated between the count and this call,
        /// nothing changes, and the next fetch measures again.
        /// </summary>
        private void ReduceCachedRemainingCount(int dispatched)
        {
            if (dispatched <= 0) return;

            using (_remainingCountLock.EnterScope())
            {
                if (!_remainingCountValid) return;

                _remainingCount = Math.Max(0, _remainingCount - dispatched);
            }
        }

        /// <summary>
        /// Forces the next FetchNextBatch to run a full count, whatever the bounds or the refresh
        /// counter say.
        /// </summary>
        private void InvalidateCachedRemainingCount()
        {
            using (_remainingCountLock.EnterScope())
            {
                _remainingCountValid = false;
            }
        }

        /// <summary>
        /// Removes rows only from PageToCrawl; the snapshot table and the cached count are not
        /// touched. All chunks share one transaction, so either the whole list is removed or none
        /// of it is.
        /// </summary>
        public void DeletePages(IReadOnlyList<PageToCrawl> pages)
        {
            if (_disposed) return;

            if (pages == null || pages.Count == 0) return;

            using var _ = _writeLock.EnterScope();

            using var transaction = _writeConnection.BeginTransaction();

            try
            {
                // A duplicate hash in the list is harmless inside an IN clause.
                var hashes = pages.Select(p => p.UriHash).ToArray();
                DeleteByUriHashes("PageToCrawl", hashes, transaction);

                transaction.Commit();
            }
            catch (SqliteException)
            {
                // Any failure of the rollback is swallowed so that the original SqliteException is
                // the one rethrown.
                try { transaction.Rollback(); } catch { /* best-effort */ }
                throw;
            }
        }

        /// <summary>
        /// Writes pages, including their retry fields, into QueuedPageToCrawl. When the table is
        /// cleared first, the clear and the inserts share one transaction, so the read connection
        /// sees either the old snapshot or the new one, never an empty table in between. An empty
        /// or null list returns before clearing, which leaves the previous snapshot in place.
        /// </summary>
        public void SaveQueueSnapshot(IReadOnlyList<PageToCrawl> pages)
        {
            if (_disposed) return;

            if (pages == null || pages.Count == 0) return;

            using var _ = _writeLock.EnterScope();

            using var transaction = _writeConnection.BeginTransaction();

            // When old rows are retained, INSERT OR IGNORE skips any page whose UriHash is already
            // in the snapshot, so the older row's values win.
            if (!RetainSnapshotUntilCommitted)
            {
                using var clearCmd = _writeConnection.CreateCommand();
                clearCmd.Transaction = transaction;
                clearCmd.CommandText = ClearQueueSnapshotSql;
                clearCmd.ExecuteNonQuery();
            }

            using var cmd = _writeConnection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = InsertQueuedPageToCrawlSql;

            var pUriHash = cmd.Parameters.Add("@UriHash", SqliteType.Integer);
            var pUrl = cmd.Parameters.Add("@Url", SqliteType.Text);
            var pSource = cmd.Parameters.Add("@Source", SqliteType.Integer);
            var pCrawlSource = cmd.Parameters.Add("@CrawlSource", SqliteType.Integer);
            var pRedirectType = cmd.Parameters.Add("@RedirectType", SqliteType.Integer);
            var pParentUrl = cmd.Parameters.Add("@ParentUrl", SqliteType.Text);
            var pSitemapUrlHash = cmd.Parameters.Add("@SitemapUrlHash", SqliteType.Integer);
            var pIsSubDomain = cmd.Parameters.Add("@IsSubDomain", SqliteType.Integer);
            var pRedirectLoop = cmd.Parameters.Add("@RedirectLoop", SqliteType.Integer);
            var pRedirectedToUrl = cmd.Parameters.Add("@RedirectedToUrl", SqliteType.Text);
            var pRedirectedToHash = cmd.Parameters.Add("@RedirectedToHash", SqliteType.Integer);
            var pRedirectedFromUrl = cmd.Parameters.Add("@RedirectedFromUrl", SqliteType.Text);
            var pRedirectedFromHash = cmd.Parameters.Add("@RedirectedFromHash", SqliteType.Integer);
            var pExpectedLanguage = cmd.Parameters.Add("@ExpectedLanguage", SqliteType.Text);
            var pIsRoot = cmd.Parameters.Add("@IsRoot", SqliteType.Integer);
            var pIsInternal = cmd.Parameters.Add("@IsInternal", SqliteType.Integer);
            var pIsNofollow = cmd.Parameters.Add("@IsNofollow", SqliteType.Integer);
            var pCrawlDepth = cmd.Parameters.Add("@CrawlDepth", SqliteType.Integer);
            var pRedirectPosition = cmd.Parameters.Add("@RedirectPosition", SqliteType.Integer);
            var pIsRetry = cmd.Parameters.Add("@IsRetry", SqliteType.Integer);
            var pRetryAfter = cmd.Parameters.Add("@RetryAfter", SqliteType.Integer);
            var pRetryCount = cmd.Parameters.Add("@RetryCount", SqliteType.Integer);
            cmd.Prepare();

            foreach (var page in pages)
            {
                SetPageToCrawlParameters(page, pUriHash, pUrl, pSource, pCrawlSource, pRedirectType,
                    pParentUrl, pSitemapUrlHash, pIsSubDomain, pRedirectLoop, pRedirectedToUrl,
                    pRedirectedToHash, pRedirectedFromUrl, pRedirectedFromHash, pExpectedLanguage,
                    pIsRoot, pIsInternal, pIsNofollow, pCrawlDepth, pRedirectPosition);

                pIsRetry.Value = page.IsRetry ? 1 : 0;
                // RetryAfter is stored as an INTEGER column.
                pRetryAfter.Value = (long)page.RetryAfter;
                pRetryCount.Value = page.RetryCount;

                cmd.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Runs a single statement outside any explicit transaction. The cached count is
        /// invalidated before the write lock is taken, because _remainingCountLock is not held
        /// together with _writeLock anywhere.
        /// </summary>
        public void ClearQueueSnapshot()
        {
            if (_disposed) return;

            InvalidateCachedRemainingCount();

            using var _ = _writeLock.EnterScope();
            using var cmd = _writeConnection.CreateCommand();
            cmd.CommandText = ClearQueueSnapshotSql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes rows only from the snapshot table. All chunks are committed together.
        /// </summary>
        public void DeleteQueueSnapshot(IReadOnlyList<long> uriHashes)
        {
            if (_disposed) return;

            if (uriHashes == null || uriHashes.Count == 0) return;

            using var _ = _writeLock.EnterScope();

            using var transaction = _writeConnection.BeginTransaction();

            DeleteByUriHashes("QueuedPageToCrawl", uriHashes, transaction);

            transaction.Commit();
        }

        /// <summary>
        /// Removes the given pages from both queue tables.
        /// </summary>
        public void DeleteOwnedElsewhere(IReadOnlyList<long> uriHashes)
        {
            // Both deletes share one transaction, so a hash leaves both tables or neither.
            if (_disposed) return;

            if (uriHashes == null || uriHashes.Count == 0) return;

            InvalidateCachedRemainingCount();

            using var _ = _writeLock.EnterScope();

            using var transaction = _writeConnection.BeginTransaction();

            DeleteByUriHashes("PageToCrawl", uriHashes, transaction);
            DeleteByUriHashes("QueuedPageToCrawl", uriHashes, transaction);

            transaction.Commit();
        }

        /// <summary>
        /// Runs on the read connection, so it can proceed while a write is in progress. COUNT(*)
        /// comes back as a 64-bit integer, and the ?? only covers a null scalar.
        /// </summary>
        public long GetQueueSnapshotCount()
        {
            // Reads via _readConnection so it doesn't contend with the write connection.
            if (_disposed) return 0L;

            using var _ = _readLock.EnterScope();
            using var cmd = _readConnection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM QueuedPageToCrawl;";
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }

        /// <summary>
        /// Deletes rows whose UriHash is in uriHashes from the given table, chunked so the
        /// IN clause stays within SQLite's parameter limit.
        /// </summary>
        private void DeleteByUriHashes(string table, IReadOnlyList<long> uriHashes, SqliteTransaction transaction)
        {
            // The table name is inserted into the SQL text as it is, while the hashes are bound as
            // parameters. Each chunk builds a new command, so parameter names restart at @h0. An
            // empty list runs no statement.
            for (var offset = 0; offset < uriHashes.Count; offset += DeleteChunkSize)
            {
                var count = Math.Min(DeleteChunkSize, uriHashes.Count - offset);

                using var cmd = _writeConnection.CreateCommand();
                cmd.Transaction = transaction;

                var placeholders = new string[count];
                for (var i = 0; i < count; i++)
                {
                    placeholders[i] = $"@h{i}";
                    cmd.Parameters.AddWithValue($"@h{i}", uriHashes[offset + i]);
                }

                cmd.CommandText = $"DELETE FROM {table} WHERE UriHash IN ({string.Join(", ", placeholders)});";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies every snapshot row into PageToCrawl and then empties the snapshot in one command.
        /// A row whose UriHash is already queued is ignored by the insert but still deleted, and
        /// the retry fields are not carried over. Scheduled takes the time of the sync, not the
        /// time the page was first queued.
        /// </summary>
        public void SyncQueueSnapshot()
        {
            if (_disposed) return;

            InvalidateCachedRemainingCount();

            using var _ = _writeLock.EnterScope();
            using var cmd = _writeConnection.CreateCommand();
            cmd.CommandText = SyncQueueSnapshotSql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes pages already saved to the audit database from the queue on resume, so they are
        /// not crawled again.
        /// </summary>
        /// <returns>the number of queued pages removed because they were already saved</returns>
        public int SyncWithAuditDatabase(string auditDatabasePath)
        {
            if (_disposed) return 0;

            // If the file is missing, a warning is logged and the queue is left unchanged.
            if (!File.Exists(auditDatabasePath))
            {
                _logger?.Warning("Audit database not found at {DataSource}: saved pages were not removed from the crawl queue on resume and may be crawled again", auditDatabasePath);
                return 0;
            }

            InvalidateCachedRemainingCount();

            // The path is placed inside a SQL string literal, so each single quote is doubled; for
            // example O'Neil becomes O''Neil.
            var escapedPath = auditDatabasePath.Replace("'", "''");

            int deleted;

            using (_writeLock.EnterScope())
            {
                // Only the write connection attaches the audit database, so AuditDb is not visible
                // to queries on the read connection.
                ExecuteOnWriteConnection($"ATTACH DATABASE '{escapedPath}' AS AuditDb;");

                try
                {
                    // The value is the number of PageToCrawl rows removed because their UriHash
                    // appears in AuditDb.UrlResource.UrlHash.
                    deleted = ExecuteOnWriteConnection(DeleteSavedPagesSql);

                    // clear any crawl start times left from before the resume
                    ExecuteOnWriteConnection(ResetCrawlStartSql);
                }
                finally
                {
                    // detach even if the statements above fail, otherwise subsequent writes run against
                    // a connection that still has the audit database attached
                    ExecuteOnWriteConnection(DetachAuditDatabaseSql);
                }
            }

            if (deleted > 0)
            {
                _logger?.Information("Removed {UrlCount} pages from the crawl queue on resume because their results are already saved in {DataSource}", deleted, auditDatabasePath);
            }

            return deleted;
        }

        /// <summary>
        /// Runs without a transaction, and the caller must already hold _writeLock. It returns the
        /// number of rows changed as reported by ExecuteNonQuery.
        /// </summary>
        private int ExecuteOnWriteConnection(string sql)
        {
            using var cmd = _writeConnection.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The range includes minDepth and excludes maxDepth; for example, (2, 5) counts rows at
        /// depths 2, 3 and 4. This method is also called from GetRemainingCountAmortised while
        /// _remainingCountLock is held.
        /// </summary>
        public int GetRemainingCount(int minDepth, int maxDepth)
        {
            if (_disposed) return 0;

            using var _ = _readLock.EnterScope();

            using var cmd = _readConnection.CreateCommand();
            cmd.CommandText = BuildRemainingCountSql(minDepth, maxDepth);
            if (minDepth > 0)
                cmd.Parameters.AddWithValue("@MinDepth", minDepth);
            if (maxDepth > 0)
                cmd.Parameters.AddWithValue("@MaxDepth", maxDepth);

            // COUNT comes back as a 64-bit integer and is narrowed here with Convert.ToInt32.
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts rows in the live queue that are internal and whose Source is one of the given
        /// values, using one bound parameter per value. No depth filter is applied.
        /// </summary>
        public int GetHtmlScheduledCount(IReadOnlyList<int> htmlSources)
        {
            if (_disposed) return 0;

            if (htmlSources == null || htmlSources.Count == 0) return 0;

            using var _ = _readLock.EnterScope();

            using var cmd = _readConnection.CreateCommand();
            var placeholders = new string[htmlSources.Count];
            for (var i = 0; i < htmlSources.Count; i++)
            {
                var param = $"@s{i}";
                placeholders[i] = param;
                cmd.Parameters.AddWithValue(param, htmlSources[i]);
            }

            cmd.CommandText = $"SELECT coalesce(COUNT(0), 0) FROM PageToCrawl WHERE IsInternal = 1 AND Source IN ({string.Join(", ", placeholders)})";

            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Streams every UriHash in PageToCrawl (not the snapshot) into the cache while holding
        /// _readLock for the whole scan. With 2000 rows, progress is called with 1000, then 2000,
        /// and then 2000 again by the final call after the loop.
        /// </summary>
        public void LoadScheduledUriHashes(IScheduledUriHashCache cache, Action<int> progress)
        {
            if (_disposed) return;

            using var _ = _readLock.EnterScope();

            using var cmd = _readConnection.CreateCommand();
            cmd.CommandText = SelectScheduledUriHashesSql;

            using var reader = cmd.ExecuteReader();
            var count = 0;
            while (reader.Read())
            {
                var hash = reader.GetInt64(0);
                cache.Add(hash);
                count++;

                if (count % FetchBatchSize == 0)
                {
                    progress?.Invoke(count);
                }
            }

            progress?.Invoke(count);
        }

        /// <summary>
        /// Unlike InsertPages, this also invalidates the cached count. The invalidation happens
        /// after the insert has released _writeLock.
        /// </summary>
        public void InsertRescheduledPages(PageToCrawl[] pages)
        {
            InsertPages(pages);
            InvalidateCachedRemainingCount();
        }

        /// <summary>
        /// A PASSIVE checkpoint copies WAL frames into the database file without waiting on
        /// readers. Holding _writeLock keeps this class's own writes out while it runs.
        /// </summary>
        public void ExecutePassiveWalCheckpoint()
        {
            if (_disposed) return;

            using var _ = _writeLock.EnterScope();
            using var cmd = _writeConnection.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A method that got past its _disposed check before this point still runs to completion,
        /// because taking each lock here waits for that method to release it.
        /// </summary>
        public void Dispose()
        {
            // Only one Dispose call wins.
            if (Interlocked.Exchange(ref _disposeClaimed, 1) == 1) return;

            // Mark disposed up-front so later calls silently return rather than using the closing connections.
            _disposed = true;

            // Acquire _fetchLock too, so a dispatch thread in FetchNextBatch (which holds _fetchLock)
            // can drain before _readConnection is closed.
            using (_fetchLock.EnterScope())
            {
                // The read connection is closed first, so that it does not hold back the TRUNCATE
                // checkpoint on the write connection.
                using (_readLock.EnterScope())
                {
                    _readConnection.Close();
                    _readConnection.Dispose();
                }

                using (_writeLock.EnterScope())
                {
                    if (_writeConnection.State == ConnectionState.Open)
                    {
                        using var cmd = _writeConnection.CreateCommand();
                        // A TRUNCATE checkpoint copies the WAL into the database and resets the
                        // WAL file to zero length before the connection closes.
                        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                        cmd.ExecuteNonQuery();
                        _writeConnection.Close();
                    }

                    _writeConnection.Dispose();
                }
            }
        }

        // --- Internal helpers ---

        private static void ConfigurePragmas(SqliteConnection connection)
        {
            // Runs per connection. WAL mode is stored in the file itself, while the other settings
            // apply only to this connection. A negative cache_size is in KiB, so -10240 is about
            // 10 MiB. busy_timeout makes a locked database wait up to 10 seconds before failing
            // with SQLITE_BUSY.
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA cache_size=-10240;
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;";
            cmd.ExecuteNonQuery();
        }

        private void CreateSchema()
        {
            // Takes _writeLock even though it is only called from the constructor, keeping the
            // rule that every use of the write connection holds that lock.
            using var _ = _writeLock.EnterScope();
            using var cmd = _writeConnection.CreateCommand();
            cmd.CommandText = CreatePageToCrawlTableSql + CreateQueuedPageToCrawlTableSql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// UriHash is the primary key of a WITHOUT ROWID table, which is what makes INSERT OR
        /// IGNORE skip duplicates. The (CrawlDepth, UriHash) index serves the depth filter and the
        /// depth order, and the (Scheduled, UriHash) index serves the FIFO order.
        /// </summary>
        private static readonly string CreatePageToCrawlTableSql = @"CREATE TABLE IF NOT EXISTS PageToCrawl (
    UriHash              INTEGER PRIMARY KEY,
    Url                  TEXT,
    Source               INTEGER,
    CrawlSource          INTEGER,
    RedirectType         INTEGER,
    ParentUrl            TEXT,
    SitemapUrlHash       INTEGER,
    IsSubDomain          INTEGER,
    RedirectLoop         INTEGER,
    RedirectedToUrl      TEXT,
    RedirectedToHash     INTEGER,
    RedirectedFromUrl    TEXT,
    RedirectedFromHash   INTEGER,
    ExpectedLanguage     TEXT,
    IsRoot               INTEGER,
    IsInternal           INTEGER,
    IsNofollow           INTEGER,
    CrawlDepth           INTEGER,
    RedirectPosition     INTEGER,
    Scheduled            TEXT,
    CrawlStart           TEXT
) WITHOUT ROWID;
CREATE INDEX IF NOT EXISTS idx_PageToCrawl_CrawlDepth ON PageToCrawl (CrawlDepth, UriHash);
CREATE INDEX IF NOT EXISTS idx_PageToCrawl_Scheduled_UriHash ON PageToCrawl (Scheduled, UriHash);";

        /// <summary>
        /// Holds the same page columns as PageToCrawl, without Scheduled and CrawlStart, plus the
        /// three retry columns. It has no secondary index.
        /// </summary>
        private static readonly string CreateQueuedPageToCrawlTableSql = @"CREATE TABLE IF NOT EXISTS QueuedPageToCrawl (
    UriHash              INTEGER PRIMARY KEY,
    Url                  TEXT,
    Source               INTEGER,
    CrawlSource          INTEGER,
    RedirectType         INTEGER,
    ParentUrl            TEXT,
    SitemapUrlHash       INTEGER,
    IsSubDomain          INTEGER,
    RedirectLoop         INTEGER,
    RedirectedToUrl      TEXT,
    RedirectedToHash     INTEGER,
    RedirectedFromUrl    TEXT,
    RedirectedFromHash   INTEGER,
    ExpectedLanguage     TEXT,
    IsRoot               INTEGER,
    IsInternal           INTEGER,
    IsNofollow           INTEGER,
    CrawlDepth           INTEGER,
    RedirectPosition     INTEGER,
    IsRetry              INTEGER,
    RetryAfter           INTEGER,
    RetryCount           INTEGER
) WITHOUT ROWID;";

        /// <summary>
        /// Scheduled is local time in a fixed-width format with milliseconds, so sorting the text
        /// also sorts by time. Rows with the same timestamp are ordered by UriHash in the FIFO
        /// query.
        /// </summary>
        private static readonly string InsertPageToCrawlSql = @"INSERT OR IGNORE INTO PageToCrawl
(UriHash, Url, Source, CrawlSource, RedirectType, ParentUrl, SitemapUrlHash,
 IsSubDomain, RedirectLoop, RedirectedToUrl, RedirectedToHash,
 RedirectedFromUrl, RedirectedFromHash, ExpectedLanguage,
 IsRoot, IsInternal, IsNofollow, CrawlDepth, RedirectPosition, Scheduled)
VALUES
(@UriHash, @Url, @Source, @CrawlSource, @RedirectType, @ParentUrl, @SitemapUrlHash,
 @IsSubDomain, @RedirectLoop, @RedirectedToUrl, @RedirectedToHash,
 @RedirectedFromUrl, @RedirectedFromHash, @ExpectedLanguage,
 @IsRoot, @IsInternal, @IsNofollow, @CrawlDepth, @RedirectPosition,
 strftime('%Y-%m-%d %H:%M:%f','now','localtime'));";

        /// <summary>
        /// Unlike InsertPageToCrawlSql, this statement sets no timestamp and binds the three retry
        /// parameters.
        /// </summary>
        private static readonly string InsertQueuedPageToCrawlSql = @"INSERT OR IGNORE INTO QueuedPageToCrawl
(UriHash, Url, Source, CrawlSource, RedirectType, ParentUrl, SitemapUrlHash,
 IsSubDomain, RedirectLoop, RedirectedToUrl, RedirectedToHash,
 RedirectedFromUrl, RedirectedFromHash, ExpectedLanguage,
 IsRoot, IsInternal, IsNofollow, CrawlDepth, RedirectPosition,
 IsRetry, RetryAfter, RetryCount)
VALUES
(@UriHash, @Url, @Source, @CrawlSource, @RedirectType, @ParentUrl, @SitemapUrlHash,
 @IsSubDomain, @RedirectLoop, @RedirectedToUrl, @RedirectedToHash,
 @RedirectedFromUrl, @RedirectedFromHash, @ExpectedLanguage,
 @IsRoot, @IsInternal, @IsNofollow, @CrawlDepth, @RedirectPosition,
 @IsRetry, @RetryAfter, @RetryCount);";

        private static readonly string ClearQueueSnapshotSql = @"DELETE FROM QueuedPageToCrawl;";

        private static readonly string SyncQueueSnapshotSql = @"INSERT OR IGNORE INTO PageToCrawl
(UriHash, Url, Source, CrawlSource, RedirectType, ParentUrl, SitemapUrlHash,
 IsSubDomain, RedirectLoop, RedirectedToUrl, RedirectedToHash,
 RedirectedFromUrl, RedirectedFromHash, ExpectedLanguage,
 IsRoot, IsInternal, IsNofollow, CrawlDepth, RedirectPosition, Scheduled)
SELECT
 UriHash, Url, Source, CrawlSource, RedirectType, ParentUrl, SitemapUrlHash,
 IsSubDomain, RedirectLoop, RedirectedToUrl, RedirectedToHash,
 RedirectedFromUrl, RedirectedFromHash, ExpectedLanguage,
 IsRoot, IsInternal, IsNofollow, CrawlDepth, RedirectPosition,
 strftime('%Y-%m-%d %H:%M:%f','now','localtime')
FROM QueuedPageToCrawl;
DELETE FROM QueuedPageToCrawl;";

        private static readonly string SelectScheduledUriHashesSql = @"SELECT UriHash FROM PageToCrawl;";

        /// <summary>
        /// Matches queue rows against the UrlHash column of the attached database's UrlResource
        /// table.
        /// </summary>
        private static readonly string DeleteSavedPagesSql = @"DELETE FROM PageToCrawl
WHERE UriHash IN (SELECT UrlHash FROM AuditDb.UrlResource);";

        /// <summary>
        /// Resets CrawlStart on every row where it is set, so no page keeps a start time recorded
        /// before the resume.
        /// </summary>
        private static readonly string ResetCrawlStartSql = @"UPDATE PageToCrawl
SET CrawlStart = NULL
WHERE CrawlStart IS NOT NULL;";

        private static readonly string DetachAuditDatabaseSql = "DETACH DATABASE AuditDb;";

        /// <summary>
        /// Uses the same conditions as BuildDepthWhereClause, so counts and fetches cover the same
        /// range. For example, (0, 3) counts depths below 3, and (0, 0) counts the whole table.
        /// </summary>
        private static string BuildRemainingCountSql(int minDepth, int maxDepth)
        {
            if (minDepth > 0 && maxDepth > 0)
                return "SELECT coalesce(COUNT(0), 0) FROM PageToCrawl WHERE CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
            if (minDepth > 0)
                return "SELECT coalesce(COUNT(0), 0) FROM PageToCrawl WHERE CrawlDepth >= @MinDepth";
            if (maxDepth > 0)
                return "SELECT coalesce(COUNT(0), 0) FROM PageToCrawl WHERE CrawlDepth < @MaxDepth";
            return "SELECT coalesce(COUNT(0), 0) FROM PageToCrawl";
        }

        /// <summary>
        /// SELECT * is safe here because ReadPageToCrawl looks up each column by name. The LIMIT is
        /// the constant inserted into the text, not a parameter.
        /// </summary>
        private static string BuildFetchSql(int minDepth, int maxDepth, bool useFifo)
        {
            var where = BuildDepthWhereClause(minDepth, maxDepth);
            var order = useFifo
                ? "ORDER BY Scheduled ASC, UriHash ASC"
                : "ORDER BY CrawlDepth ASC, UriHash ASC";

            if (string.IsNullOrEmpty(where))
                return $"SELECT * FROM PageToCrawl {order} LIMIT {FetchBatchSize}";

            return $"SELECT * FROM PageToCrawl WHERE {where} {order} LIMIT {FetchBatchSize}";
        }

        private static string BuildDepthWhereClause(int minDepth, int maxDepth)
        {
            if (minDepth > 0 && maxDepth > 0)
                return "CrawlDepth >= @MinDepth AND CrawlDepth < @MaxDepth";
            if (minDepth > 0)
                return "CrawlDepth >= @MinDepth";
            if (maxDepth > 0)
                return "CrawlDepth < @MaxDepth";
            return string.Empty;
        }

        // Note on Scheduled column: PageToCrawl.Scheduled is set by the database when a row is inserted
        // and is only used as the FIFO sort key in the fetch SQL; it is not read back here.
        private static PageToCrawl ReadPageToCrawl(SqliteDataReader reader)
        {
            // Columns are resolved by name on every row. The retry fields and CrawlStart are not
            // read, so a fetched page carries only the columns listed here.
            return new PageToCrawl
            {
                UriHash = reader.GetInt64(reader.GetOrdinal("UriHash")),
                Url = GetNullableString(reader, "Url"),
                Source = (UriSource)reader.GetInt32(reader.GetOrdinal("Source")),
                CrawlSource = (CrawlSource)reader.GetInt32(reader.GetOrdinal("CrawlSource")),
                RedirectType = (RedirectType)reader.GetInt32(reader.GetOrdinal("RedirectType")),
                ParentUrl = GetNullableString(reader, "ParentUrl"),
                SitemapUrlHash = GetNullableInt64(reader, "SitemapUrlHash"),
                IsSubDomain = reader.GetInt32(reader.GetOrdinal("IsSubDomain")) != 0,
                RedirectLoop = reader.GetInt32(reader.GetOrdinal("RedirectLoop")) != 0,
                RedirectedToUrl = GetNullableString(reader, "RedirectedToUrl"),
                RedirectedToHash = GetNullableInt64(reader, "RedirectedToHash"),
                RedirectedFromUrl = GetNullableString(reader, "RedirectedFromUrl"),
                RedirectedFromHash = GetNullableInt64(reader, "RedirectedFromHash"),
                ExpectedLanguage = GetNullableString(reader, "ExpectedLanguage"),
                IsRoot = reader.GetInt32(reader.GetOrdinal("IsRoot")) != 0,
                IsInternal = reader.GetInt32(reader.GetOrdinal("IsInternal")) != 0,
                IsNofollow = reader.GetInt32(reader.GetOrdinal("IsNofollow")) != 0,
                CrawlDepth = reader.GetInt32(reader.GetOrdinal("CrawlDepth")),
                RedirectPosition = reader.GetInt32(reader.GetOrdinal("RedirectPosition")),
            };
        }

        private static string GetNullableString(SqliteDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        /// <summary>
        /// A NULL hash column reads back as 0, not as null.
        /// </summary>
        private static long GetNullableInt64(SqliteDataReader reader, string column)
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? 0L : reader.GetInt64(ordinal);
        }

        /// <summary>
        /// Shared by both insert commands. Null strings become DBNull so they are stored as SQL
        /// NULL, booleans are stored as 1 or 0, and enums are stored as int, matching the casts in
        /// ReadPageToCrawl.
        /// </summary>
        private static void SetPageToCrawlParameters(
            PageToCrawl page,
            SqliteParameter pUriHash, SqliteParameter pUrl, SqliteParameter pSource,
            SqliteParameter pCrawlSource, SqliteParameter pRedirectType, SqliteParameter pParentUrl,
            SqliteParameter pSitemapUrlHash, SqliteParameter pIsSubDomain, SqliteParameter pRedirectLoop,
            SqliteParameter pRedirectedToUrl, SqliteParameter pRedirectedToHash, SqliteParameter pRedirectedFromUrl,
            SqliteParameter pRedirectedFromHash, SqliteParameter pExpectedLanguage,
            SqliteParameter pIsRoot, SqliteParameter pIsInternal, SqliteParameter pIsNofollow,
            SqliteParameter pCrawlDepth, SqliteParameter pRedirectPosition)
        {
            pUriHash.Value = page.UriHash;
            pUrl.Value = page.Url ?? (object)DBNull.Value;
            pSource.Value = (int)page.Source;
            pCrawlSource.Value = (int)page.CrawlSource;
            pRedirectType.Value = (int)page.RedirectType;
            pParentUrl.Value = page.ParentUrl ?? (object)DBNull.Value;
            pSitemapUrlHash.Value = page.SitemapUrlHash;
            pIsSubDomain.Value = page.IsSubDomain ? 1 : 0;
            pRedirectLoop.Value = page.RedirectLoop ? 1 : 0;
            pRedirectedToUrl.Value = page.RedirectedToUrl ?? (object)DBNull.Value;
            pRedirectedToHash.Value = page.RedirectedToHash;
            pRedirectedFromUrl.Value = page.RedirectedFromUrl ?? (object)DBNull.Value;
            pRedirectedFromHash.Value = page.RedirectedFromHash;
            pExpectedLanguage.Value = page.ExpectedLanguage ?? (object)DBNull.Value;
            pIsRoot.Value = page.IsRoot ? 1 : 0;
            pIsInternal.Value = page.IsInternal ? 1 : 0;
            pIsNofollow.Value = page.IsNofollow ? 1 : 0;
            pCrawlDepth.Value = page.CrawlDepth;
            pRedirectPosition.Value = page.RedirectPosition;
        }
    }
}
