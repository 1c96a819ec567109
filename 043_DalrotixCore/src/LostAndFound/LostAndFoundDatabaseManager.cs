using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace Dalrotix.Core.LostAndFound
{
    /// <summary>
    /// Manages the lifecycle of per-crawl Lost and Found SQLite database files.
    /// Each crawl gets its own database file: lost-and-found.db in data/{projectId}/{crawlId}/
    /// </summary>
    public sealed class LostAndFoundDatabaseManager
    {
        public const string DatabaseName = "lost-and-found.db";

        private readonly Serilog.ILogger _logger;
        private readonly string _databaseDirectory;

        /// <summary>
        /// Initializes a new instance with the base directory for crawl databases.
        /// </summary>
        /// <param name="databaseDirectory">Directory containing the lost-and-found.db file (e.g., data/{projectId}/{crawlId})</param>
        /// <param name="logger">Logger instance</param>
        public LostAndFoundDatabaseManager(string databaseDirectory, Serilog.ILogger logger)
        {
            _databaseDirectory = databaseDirectory ?? throw new ArgumentNullException(nameof(databaseDirectory));
            _logger = logger?.ForContext<LostAndFoundDatabaseManager>() ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets the fixed database file path for the Lost and Found database.
        /// </summary>
        public string GetDatabasePath(long websiteAuditCrawlId)
        {
            return Path.Combine(_databaseDirectory, DatabaseName);
        }

        /// <summary>
        /// Creates a new Lost and Found database file with optimized SQLite settings.
        /// Deletes and overwrites any existing database file.
        /// The caller owns the returned <see cref="SqliteConnection"/> and must dispose it when done.
        /// </summary>
        public SqliteConnection CreateDatabase(long websiteAuditCrawlId)
        {
            var databasePath = GetDatabasePath(websiteAuditCrawlId);

            // If the database already exists, close and delete it first before creating a new one.
            // On Windows, SQLite connection pool doesn't always release file handles immediately,
            // which causes File.Delete() to fail with "file is being used by another process" (IOException ERROR_SHARING_VIOLATION).
            // ClearPool forces all pooled connections to be closed, releasing their file handles.
            if (File.Exists(databasePath))
            {
                _logger.Warning("Lost and Found database already exists: {FilePath}. Deleting and recreating.", databasePath);

                // Force-close all pooled connections so SQLite releases its file handles before we delete.
                SqliteConnection.ClearPool(new SqliteConnection($"Data Source={databasePath}"));

                DeleteDatabase(websiteAuditCrawlId);
            }

            _logger.Information("Creating Lost and Found database: {FilePath}", databasePath);

            var connection = new SqliteConnection($"Data Source={databasePath}");
            connection.Open();

            // Apply write-optimized PRAGMA settings immediately
            // These settings optimize for SEQUENTIAL WRITE-HEAVY operations during crawl
            connection.Execute("PRAGMA journal_mode=WAL");           // Write-ahead logging for concurrent reads/writes
            connection.Execute("PRAGMA synchronous=NORMAL");         // Balanced durability/performance (safe with WAL mode)
            connection.Execute("PRAGMA cache_size=-50000");          // 50MB page cache (negative = 1KB pages)
            connection.Execute("PRAGMA temp_store=MEMORY");          // Store temp tables in RAM for speed
            connection.Execute("PRAGMA mmap_size=268435456");        // 256MB memory-mapped I/O for faster reads

            return connection;
        }

        /// <summary>
        /// Opens an existing Lost and Found database file.
        /// The caller owns the returned <see cref="SqliteConnection"/> and must dispose it when done.
        /// </summary>
        public SqliteConnection OpenDatabase(long websiteAuditCrawlId)
        {
            var databasePath = GetDatabasePath(websiteAuditCrawlId);

            if (!File.Exists(databasePath))
            {
                throw new FileNotFoundException($"Lost and Found database not found: {databasePath}", databasePath);
            }

            var connection = new SqliteConnection($"Data Source={databasePath}");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Attaches a Lost and Found database to an existing connection.
        /// Used to query data from the attached database.
        /// </summary>
        /// <param name="mainConnection">The main connection to attach the database to</param>
        /// <param name="websiteAuditCrawlId">Crawl ID</param>
        /// <param name="alias">Database alias for queries (default: "laf")</param>
        public void AttachDatabase(System.Data.IDbConnection mainConnection, long websiteAuditCrawlId, string alias = "laf")
        {
            var databasePath = GetDatabasePath(websiteAuditCrawlId);

            if (!File.Exists(databasePath))
            {
                throw new FileNotFoundException($"Lost and Found database not found: {databasePath}", databasePath);
            }

            mainConnection.Execute($"ATTACH DATABASE @DatabasePath AS {QuoteIdentifier(alias)}", new { DatabasePath = databasePath });
        }

        /// <summary>
        /// Detaches a previously attached Lost and Found database.
        /// </summary>
        public static void DetachDatabase(System.Data.IDbConnection mainConnection, string alias = "laf")
        {
            mainConnection.Execute($"DETACH DATABASE {QuoteIdentifier(alias)}");
        }

        private static string QuoteIdentifier(string identifier)
        {
            return "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Deletes the Lost and Found database file for a crawl.
        /// </summary>
        public bool DeleteDatabase(long websiteAuditCrawlId)
        {
            var databasePath = GetDatabasePath(websiteAuditCrawlId);

            if (!File.Exists(databasePath))
            {
                return false;
            }

            _logger.Information("Deleting Lost and Found database: {FilePath}", databasePath);

            try
            {
                // Also delete WAL and SHM files if they exist
                File.Delete(databasePath);

                var walPath = databasePath + "-wal";
                var shmPath = databasePath + "-shm";

                if (File.Exists(walPath))
                {
                    File.Delete(walPath);
                }

                if (File.Exists(shmPath))
                {
                    File.Delete(shmPath);
                }

                _logger.Information("Lost and Found database deleted successfully: {FilePath}", databasePath);
                return true;
            }
            catch (Exception ex)
            {
                ex.Data["FilePath"] = databasePath;
                throw;
            }
        }

        /// <summary>
        /// Checks if a Lost and Found database exists for the specified crawl.
        /// </summary>
        public bool DatabaseExists(long websiteAuditCrawlId)
        {
            return File.Exists(GetDatabasePath(websiteAuditCrawlId));
        }

        /// <summary>
        /// Gets the size of the Lost and Found database file in bytes.
        /// </summary>
        public long GetDatabaseSize(long websiteAuditCrawlId)
        {
            var databasePath = GetDatabasePath(websiteAuditCrawlId);

            if (!File.Exists(databasePath))
            {
                return 0;
            }

            var fileInfo = new FileInfo(databasePath);
            var totalSize = fileInfo.Length;

            // Include WAL and SHM files in total size
            var walPath = databasePath + "-wal";
            if (File.Exists(walPath))
            {
                totalSize += new FileInfo(walPath).Length;
            }

            var shmPath = databasePath + "-shm";
            if (File.Exists(shmPath))
            {
                totalSize += new FileInfo(shmPath).Length;
            }

            return totalSize;
        }

        /// <summary>
        /// Checkpoint and truncate the WAL file to reclaim space.
        /// Should be called after processing is complete.
        /// </summary>
        public void CheckpointDatabase(long websiteAuditCrawlId)
        {
            var databasePath = GetDatabasePath(websiteAuditCrawlId);

            if (!File.Exists(databasePath))
            {
                _logger.Warning("Cannot checkpoint non-existent database: {FilePath}", databasePath);
                return;
            }

            _logger.Information("Checkpointing Lost and Found database: {FilePath}", databasePath);

            using var connection = OpenDatabase(websiteAuditCrawlId);
            connection.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
        }
    }
}
