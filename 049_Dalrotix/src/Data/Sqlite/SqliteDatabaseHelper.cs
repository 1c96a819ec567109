using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using SQLitePCL;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Cqrs.Queries;
using System.IO;

namespace Dalrotix.Data.Sqlite
{
    /// <summary>
    /// Static holder of SQLite setup and execution helpers; it keeps no mutable state, so each
    /// method depends only on its arguments and the connection passed in.
    /// </summary>
    public static class SqliteDatabaseHelper
    {
        /// <summary>
        /// Slow-call threshold in milliseconds, compared with &gt;=, so a call measured at exactly
        /// 5.0 ms warns and one at 4.9 ms does not. RunQuery and RunCommand check it only when
        /// logTimeTaken is true; the other timed methods check it whenever a logger is present.
        /// </summary>
        public const int TimeTakenWarningMilliseconds = 5;

        /// <summary>
        /// Gets the journal mode WAL pragma.
        /// </summary>
        public readonly static string JournalModeWALPragma = "PRAGMA journal_mode = wal;";

        /// <summary>
        /// Gets the synchronous normal pragma.
        /// </summary>
        public readonly static string SynchronousNormalPragma = "PRAGMA synchronous = normal;";

        /// <summary>
        /// Gets the SYNC OFF pragma.
        /// </summary>
        public readonly static string SynchronousOffPragma = "PRAGMA synchronous = off;";

        /// <summary>
        /// Gets the busy timeout pragma.
        /// </summary>
        public readonly static string BusyTimeoutPragma = "PRAGMA busy_timeout = 5000;";

        /// <summary>
        /// Gets the read uncommitted pragma.
        /// </summary>
        public readonly static string ReadUncommittedPragma = "PRAGMA read_uncommitted = true;";

        /// <summary>
        /// Gets the WAL auto checkpoint pragma.
        /// </summary>
        public readonly static string WalAutoCheckpointPragma = "PRAGMA wal_autocheckpoint = 1000;";

        /// <summary>
        /// Gets the WAL auto truncate checkpoint pragma.
        /// </summary>
        public readonly static string WalTruncatePragma = "PRAGMA wal_checkpoint(TRUNCATE);";

        /// <summary>
        /// Gets the WAL passive checkpoint
        /// </summary>
        public readonly static string WalPassivePragma = "PRAGMA wal_checkpoint(PASSIVE);";

        /// <summary>
        /// Gets the journal memory size limit pragma.
        /// </summary>
        public readonly static string JournalSizeLimit64MBPragma = "PRAGMA journal_size_limit = 67108864;";

        /// <summary>
        /// Gets the journal memory size limit pragma.
        /// </summary>
        public readonly static string JournalSizeLimit4MBPragma = "PRAGMA journal_size_limit = 4194304;";

        /// <summary>
        /// Cache size pragma
        /// </summary>
        public readonly static string CacheSizePragma = "PRAGMA cache_size = 2000;"; // 8MB

        /// <summary>
        /// Gets the mmap size reading  pragma.
        /// </summary>
        public readonly static string MmapSize64MBPragma = "PRAGMA mmap_size = 67108864;"; // 64 * 1024 * 1024

        /// <summary>
        /// Gets the mmap size reading  pragma.
        /// </summary>
        public readonly static string MmapSize128MBPragma = "PRAGMA mmap_size = 134217728;"; // 128 * 1024 * 1024

        /// <summary>
        /// Gets the mmap size reading  pragma.
        /// </summary>
        public readonly static string MmapSize400MBPragma = "PRAGMA mmap_size = 419430400;"; // 400 * 1024 * 1024

        /// <summary>
        /// Writer settings: ReadWriteCreate lets opening create a missing file, and pooling is off
        /// so every writer connection owns its own native handle, which is closed when the
        /// connection is disposed.
        /// </summary>
        public static string CreateWriterConnectionString(string dataSource)
        {

            // ForeignKeys and RecursiveTriggers are false, so the connection string turns neither
            // on; the timeout here is smaller than the reader's (15000 against 60000).
            var connectionString = new SqliteConnectionStringBuilder
            {
                Mode = SqliteOpenMode.ReadWriteCreate,
                DataSource = dataSource,
                Pooling = false,
                ForeignKeys = false,
                RecursiveTriggers = false,
                DefaultTimeout = 15000
            };

            return connectionString.ConnectionString;
        }

        /// <summary>
        /// Reader settings differ from the writer's in two ways: pooling is on, so disposed readers
        /// go back to the pool for reuse, and the default timeout is larger.
        /// </summary>
        public static string CreateReaderConnectionString(string dataSource)
        {
            var connectionString = new SqliteConnectionStringBuilder
            {
                Mode = SqliteOpenMode.ReadWriteCreate,
                DataSource = dataSource,
                Pooling = true,
                ForeignKeys = false,
                RecursiveTriggers = false,
                DefaultTimeout = 60000 // 60 second read timeout
            };

            return connectionString.ConnectionString;
        }


        /// <summary>
        /// Opens a write database connection and sets write locking and timeout pragmas
        /// </summary>
        /// <param name="connectionString">The connection string for the connection.</param>
        /// <param name="logger">The logger.</param>
        /// <returns></returns>
        public static SqliteConnection OpenWriteConnection(string connectionString, ILogger logger, bool logTimeTaken = false)
        {
            // The caller owns the returned connection and must dispose it, for example through
            // DisposeConnection.
            var connection = new SqliteConnection(connectionString);

            // The flag false selects the write path of the OpenConnection extension;
            // OpenReadConnection passes true.
            connection.OpenConnection(false);

            return connection;
        }

        /// <summary>
        /// Opens a read connection and set read pragmas
        /// </summary>
        /// <param name="connectionString">The connection string for the connection.</param>
        /// <param name="logger">The logger.</param>
        /// <returns></returns>
        public static SqliteConnection OpenReadConnection(string connectionString, ILogger logger, bool logTimeTaken = false)
        {
            var connection = new SqliteConnection(connectionString);

            // The caller owns this connection; HasRecords and ExecuteCount wrap it in using so it
            // is disposed, or returned to the pool, after one scalar read.
            connection.OpenConnection(true);

            return connection;
        }

        /// <summary>
        /// Call once at startup, before any connection is opened, because SQLite accepts global
        /// configuration only before it initialises.
        /// </summary>
        public static void InitSqliteDefaults()
        {
            InitSqliteMultithreadedMode();

            InitSqlDateTypes();
        }

        private static void InitSqliteMultithreadedMode()
        {
            // Registers the bundled native SQLite provider with SQLitePCL so that the raw calls
            // below have a library to call into.
            Batteries_V2.Init();
            // Multi-thread mode lets different threads use different connections, but one
            // connection must not be used by two threads at once. The return code is ignored, so a
            // call made after SQLite has started fails silently.
            raw.sqlite3_config(raw.SQLITE_CONFIG_MULTITHREAD);
        }

        private static void InitSqlDateTypes()
        {   
            // Dapper binds string parameters as DbType.String; only this string mapping is
            // registered here.
            SqlMapper.AddTypeMap(typeof(string), DbType.String);
        }


        /// <summary>
        /// Uses the raw API to set write pragmas because it produces more/better exception info
        /// </summary>        
        /// <param name="connection">The connection.</param>
        public static void SetWriteConnectionPragmas(this SqliteConnection connection, ILogger logger, bool logTimeTaken = false)
        {
            // Invalid Handle “API call in disposed object” Misuse Exception.
            if (connection?.Handle == null)
            {
                return;
            }

            long startingTick = Stopwatch.GetTimestamp();

            var sqlite3 = connection.Handle;

            try
            {
                raw.sqlite3_exec(sqlite3, JournalModeWALPragma, out var _);
                // In WAL mode, synchronous NORMAL syncs to disk at checkpoints rather than on
                // every commit; this setting lasts only for this connection.
                raw.sqlite3_exec(sqlite3, SynchronousNormalPragma, out var _);
                // A checkpoint is attempted once the WAL file holds 1000 pages.
                raw.sqlite3_exec(sqlite3, WalAutoCheckpointPragma, out var _);
                // Waits up to 5000 ms on a locked database before a statement returns SQLITE_BUSY.
                raw.sqlite3_exec(sqlite3, BusyTimeoutPragma, out var _);
                // After a checkpoint the WAL file is cut back to at most 4194304 bytes, which is 4
                // * 1024 * 1024.
                raw.sqlite3_exec(sqlite3, JournalSizeLimit4MBPragma, out var _);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error attempting to set SQLite pragmas for {DataSource}", connection.DataSource);
            }
            finally
            {
                if (logger != null)
                {
                    var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                    // Example: a run of 7.3 ms logs a warning with ElapsedMs 7.3; a run of 3 ms
                    // logs nothing. The logTimeTaken argument does not gate this check.
                    if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                    {
                        logger.Warning("SetWriteConnectionPragmas took {ElapsedMs}ms {DataSource}", timeTaken.TotalMilliseconds, connection.DataSource);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the raw API to set read pragmas because it produces more/better exception info
        /// </summary>        
        /// <param name="connection">The connection.</param>
        public static void SetReadConnectionPragmas(this SqliteConnection connection, ILogger logger, bool logTimeTaken = false)
        {
            // Invalid Handle “API call in disposed object” Misuse Exception.
            if (connection == null || connection.Handle == null)
            {
                return;
            }

            long startingTick = Stopwatch.GetTimestamp();

            var sqlite3 = connection.Handle;

            try
            {
                // journal_mode is not set here, because WAL is a property of the database file and
                // so also applies to readers once a writer or SetNewDatabasePragmas has set it.
                raw.sqlite3_exec(sqlite3, SynchronousNormalPragma, out var _);
                raw.sqlite3_exec(sqlite3, BusyTimeoutPragma, out var _);
                raw.sqlite3_exec(sqlite3, ReadUncommittedPragma, out var _);
                raw.sqlite3_exec(sqlite3, WalAutoCheckpointPragma, out var _);
                raw.sqlite3_exec(sqlite3, JournalSizeLimit4MBPragma, out var _);
                // Lets SQLite read up to 67108864 bytes of the file through memory mapping instead
                // of read calls.
                raw.sqlite3_exec(sqlite3, MmapSize64MBPragma, out var _);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error attempting to set SQLite pragmas for {DataSource}", connection.DataSource);
            }
            finally
            {
                if (logger != null)
                {
                    var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                    if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                    {
                        logger.Warning("SetReadConnectionPragmas took {ElapsedMs}ms {DataSource}", timeTaken.TotalMilliseconds, connection.DataSource);
                    }
                }
            }
        }



        /// <summary>
        /// Uses the raw API to set new database pragmas because it produces more/better exception info
        /// </summary>        
        /// <param name="dataSourcePath">The database file path.</param>
        private static void SetNewDatabasePragmas(string dataSourcePath, ILogger logger, bool logTimeTaken = false)
        {
            // Checks the argument before any native call, so a bad path throws and never reaches
            // the catch block below.
            if (string.IsNullOrEmpty(dataSourcePath))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(dataSourcePath));
            }

            // The file must already exist; CreateDatabaseWithPragmas calls this only after
            // TryCreateDatabase has made it.
            if (!File.Exists(dataSourcePath))
            {
                throw new FileNotFoundException("The specified database file does not exist.", dataSourcePath);
            }

            // Repeats the process-wide setup so the method works without a prior
            // InitSqliteDefaults call; a repeated config call simply returns an error code that is
            // ignored.
            Batteries_V2.Init();
            raw.sqlite3_config(raw.SQLITE_CONFIG_MULTITHREAD);

            // Starts as null so that the finally block can tell whether sqlite3_open handed back a
            // handle that must be closed.
            sqlite3 connection = null;
            long startingTick = Stopwatch.GetTimestamp();
            try
            {
                // Opens the file directly by path, independent of the connection strings above.
                int rc = raw.sqlite3_open(dataSourcePath, out connection);
                if (rc != raw.SQLITE_OK)
                {
                    // This exception is caught below and only logged, so a file that cannot be
                    // opened does not fail the caller.
                    throw new Exception("Setting new database pragmas failed. File could not be opened");
                }

                // limit the worker threads to 50
                raw.sqlite3_limit(connection, raw.SQLITE_LIMIT_WORKER_THREADS, 50);

                // Of the settings applied to this short-lived handle, only journal_mode = WAL is
                // stored in the file; the others last only until the handle is closed in the
                // finally block.
                raw.sqlite3_exec(connection, WalAutoCheckpointPragma, out string _);
                raw.sqlite3_exec(connection, JournalModeWALPragma, out string _);
                raw.sqlite3_exec(connection, SynchronousNormalPragma, out string _);
                raw.sqlite3_exec(connection, BusyTimeoutPragma, out string _);
                raw.sqlite3_exec(connection, JournalSizeLimit4MBPragma, out string _);
                raw.sqlite3_exec(connection, MmapSize64MBPragma, out string _);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error attempting to set new database SQLite pragmas for {FilePath}", dataSourcePath);
            }
            finally
            {
                if (connection != null)
                {
                    raw.sqlite3_close(connection);
                }

                // Unlike the other helpers, this timing runs whatever the logTimeTaken value.
                var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                {
                    logger.Warning("Set new database SQLite pragmas took {ElapsedMs}ms for {FilePath}", timeTaken.TotalMilliseconds, dataSourcePath);
                }
            }
        }

        /// <summary>
        /// Does nothing to a file that already exists, so an existing database keeps its current
        /// journal mode.
        /// </summary>
        public static void CreateDatabaseWithPragmas(string dataSource, ILogger logger, bool logTimeTaken)
        {
            bool created = TryCreateDatabase(dataSource);
            if (created)
            {
                SetNewDatabasePragmas(dataSource, logger, logTimeTaken);
            }
        }

        /// <summary>
        /// Builds the path for a cache (transient) database located within the project-specific Cache directory.
        /// </summary>
        /// <param name="dataDirectory">The project data directory path.</param>
        /// <param name="databaseName">Database file name.</param>
        /// <returns>Full path to the cache database file.</returns>
        public static string BuildCacheDataSourcePath(string dataDirectory, string databaseName)
        {
            if (string.IsNullOrEmpty(dataDirectory))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(dataDirectory));
            }
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(databaseName));
            }
            // Example: ("/data/proj", "main.db") gives "/data/proj/Cache/main.db". If databaseName
            // is a rooted path, Path.Combine returns it unchanged and the Cache folder is not part
            // of the result.
            var cacheDir = Path.Combine(dataDirectory, "Cache");
            // The directory is created as a side effect; the call does nothing when it already
            // exists.
            Directory.CreateDirectory(cacheDir);
            return Path.Combine(cacheDir, databaseName);
        }

        /// <summary>
        /// Creates a new database file.
        /// </summary>
        /// <param name="databasePath">The database file path.</param>
        /// <returns>True, if a new database file was created, false if it already existed</returns>
        public static bool TryCreateDatabase(string databasePath)
        {
            if (string.IsNullOrEmpty(databasePath))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(databasePath));
            }

            // The parent directory must already exist; otherwise File.Create throws and the
            // exception reaches the caller.
            if (!File.Exists(databasePath))
            {
                // Creates a zero-length file and closes it at once; SQLite treats an empty file as
                // a new database when it is first opened.
                using (var fs = File.Create(databasePath))
                {
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears all Sqlite Connection pools.
        /// </summary>
        public static void ClearConnectionPools()
        {
            try
            {
                // Closes the idle pooled connections for every connection string, which matters
                // for readers because only they use pooling.
                SqliteConnection.ClearAllPools();
                // The collection and wait for finalizers run before the method returns, so native
                // handles held only by unreferenced connection objects are released by then.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
                // ignore - if nothing was there to close then there is nothing to do
            }
        }

        /// <summary>
        /// Calling this leaves the connection open; DisposeConnection is the method that releases
        /// it.
        /// </summary>
        public static void CloseAndDisposeDatabase(this SqliteConnection connection, ILogger logger)
        {
            // skipped - do all the closing and disposing in one place with DisposeConnection
        }

        public static void DisposeConnection(SqliteConnection connection)
        {
            try
            {
                // Clears the pool for this connection's string so that, together with Dispose, the
                // file handle is released rather than kept for reuse. A null connection throws
                // here, and the catch below ignores it.
                SqliteConnection.ClearPool(connection);
                connection.Dispose();

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
                // ignore - if nothing was there to close then there is nothing to do
            }
        }

        public static TResult RunQuery<TResult>(this SqliteConnection connection, IDapperQuery<TResult> query, ILogger logger, bool logTimeTaken = false)
        {
            // nameof(query.QueryName) evaluates to "QueryName"; the check throws before any
            // transaction is started.
            if (string.IsNullOrEmpty(query.QueryName))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(query.QueryName));
            }

            // Returned unchanged when the query throws, which is null for reference types and 0
            // for numeric results.
            TResult result = default;

            // No timestamp is taken unless timing was requested; the finally block checks the same
            // flag before using it.
            long startingTick = logTimeTaken ? Stopwatch.GetTimestamp() : 0;

            // The true argument makes the transaction deferred, so no database lock is taken until
            // the query first reads.
            using (var transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted, true))
            {
                try
                {
                    // The query gets both the connection and the transaction so its Dapper calls
                    // run inside this transaction.
                    result = query.Execute(connection, transaction);
                    transaction.Commit();

                }
                catch (Exception e)
                {
                    // Rolls back, then logs, and does not rethrow; if Rollback itself throws, that
                    // exception leaves the method instead.
                    transaction.Rollback();
                    logger?.Error(e, "Error {Operation}", query.QueryName);
                }
                finally
                {
                    if (logTimeTaken && logger != null)
                    {
                        var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                        if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                        {
                            logger.Warning("{Operation} took {ElapsedMs}ms", query.QueryName, timeTaken.TotalMilliseconds);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as the Dapper overload, but the query runs through a new SqliteCommand from
        /// this connection rather than through the connection and transaction.
        /// </summary>
        public static TResult RunQuery<TResult>(this SqliteConnection connection, ISqliteQuery<TResult> query, ILogger logger, bool logTimeTaken = false)
        {
            if (string.IsNullOrEmpty(query.QueryName))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(query.QueryName));
            }

            TResult result = default;

            long startingTick = logTimeTaken ? Stopwatch.GetTimestamp() : 0;

            using (var transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted, true))
            {
                try
                {
                    // The command is disposed before control leaves the try block, and Commit runs
                    // while it is still in scope.
                    using (var command = connection.CreateCommand())
                    {

                        result = query.Execute(command);
                        transaction.Commit();
                    }
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    logger?.Error(e, "Error {Operation}", query.QueryName);
                }
                finally
                {
                    if (logTimeTaken && logger != null)
                    {
                        var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                        if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                        {
                            logger.Warning("{Operation} took {ElapsedMs}ms", query.QueryName, timeTaken.TotalMilliseconds);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same shape as RunQuery, but for writes: the transaction is Serializable and not
        /// deferred.
        /// </summary>
        public static TResult RunCommand<TResult>(this SqliteConnection connection, ISqliteCommand<TResult> command, ILogger logger, bool logTimeTaken = false)
        {
            if (string.IsNullOrEmpty(command.CommandName))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(command.CommandName));
            }

            TResult result = default;

            long startingTick = logTimeTaken ? Stopwatch.GetTimestamp() : 0;

            // A Serializable transaction that is not deferred begins with BEGIN IMMEDIATE, so the
            // write lock is taken at the start and a second writer waits up to the busy timeout
            // instead of failing partway through.
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    using (var sqliteCommand = connection.CreateCommand())
                    {

                        result = command.Execute(sqliteCommand);
                        transaction.Commit();
                    }
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    logger?.Error(e, "Error {Operation}", command.CommandName);
                }
                finally
                {
                    if (logTimeTaken && logger != null)
                    {
                        var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                        if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                        {
                            logger.Warning("{Operation} took {ElapsedMs}ms", command.CommandName, timeTaken.TotalMilliseconds);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Dapper variant of the write wrapper: the command gets the connection and transaction
        /// directly and returns its own result.
        /// </summary>
        public static TResult RunCommand<TResult>(this SqliteConnection connection, IDapperCommand<TResult> command, ILogger logger, bool logTimeTaken = false)
        {
            if (string.IsNullOrEmpty(command.CommandName))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(command.CommandName));
            }

            TResult result = default;

            long startingTick = logTimeTaken ? Stopwatch.GetTimestamp() : 0;

            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    using (var sqliteCommand = connection.CreateCommand())
                    {
                        // Commit runs only if Execute returns; any exception goes to the rollback
                        // below and the method returns default.
                        result = command.Execute(connection, transaction);
                        transaction.Commit();
                    }
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    logger?.Error(e, "Error {Operation}", command.CommandName);
                }
                finally
                {
                    if (logTimeTaken && logger != null)
                    {
                        var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                        if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                        {
                            logger.Warning("{Operation} took {ElapsedMs}ms", command.CommandName, timeTaken.TotalMilliseconds);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the statement that setUpCommand prepares inside a write transaction and returns the
        /// first column of the first row as an int.
        /// </summary>
        public static int ExecuteAndReturnIntCommand(this SqliteConnection connection, ILogger logger,
            bool logTimeTaken, string writeActionName, Action<SqliteCommand> setUpCommand)
        {
            if (string.IsNullOrEmpty(writeActionName))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(writeActionName));
            }

            int count = 0;
            // The timer starts whatever the logTimeTaken value, so a logger alone is enough for a
            // slow-call warning.
            long startingTick = Stopwatch.GetTimestamp();

            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        // The delegate is expected to set CommandText and parameters; the
                        // transaction is not assigned to the command here.
                        setUpCommand.Invoke(command);
                        using (var dataReader = command.ExecuteReader())
                        {
                            // Example: a result whose first row starts with 42 returns 42. A NULL
                            // in that column makes GetInt32 throw, which leads to rollback and a
                            // return value of 0.
                            while (dataReader.Read())
                            {
                                // Only the first row is read; the loop then ends so Commit runs.
                                count = dataReader.GetInt32(0);
                                break;
                            }

                            // Commit runs while the reader is still open, after at most one row
                            // has been consumed.
                            transaction.Commit();
                        }
                    }
                }
                catch (Exception e)
                {
                    transaction.Rollback();
                    logger?.Error(e, "Error {Operation}", writeActionName);
                }
                finally
                {
                    if (logger != null)
                    {
                        var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                        if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                        {
                            logger.Warning("{Operation} took {ElapsedMs}ms", writeActionName, timeTaken.TotalMilliseconds);
                        }
                    }
                }
            }

            // When no row was read or the operation failed, count is still 0.
            return count;
        }

        /// <summary>
        /// Runs one write through ExecuteNonQuery and returns the number of rows it changed, or 0
        /// on failure, which a caller cannot tell apart from a statement that changed nothing.
        /// </summary>
        public static int ExecuteNonQueryCommand(this SqliteConnection connection, ILogger logger, bool logTimeTaken, string writeActionName, Action<SqliteCommand> writeAction)
        {
            if (string.IsNullOrEmpty(writeActionName))
            {
                throw new ArgumentException($"Value cannot be null or empty.", nameof(writeActionName));
            }

            int count = 0;
            long startingTick = Stopwatch.GetTimestamp();

            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    try
                    {
                        // The transaction is assigned before writeAction runs, so the delegate
                        // only has to supply the SQL and its parameters.
                        command.Transaction = transaction;
                        writeAction.Invoke(command);
                        count = command.ExecuteNonQuery();

                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and swallowed; count keeps the 0 it was given
                        // before the statement ran.
                        transaction.Rollback();
                        logger?.Error(e, "Error {Operation}", writeActionName);
                    }
                    finally
                    {
                        if (logger != null)
                        {
                            var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                            if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                            {
                                logger.Warning("{Operation} took {ElapsedMs}ms", writeActionName, timeTaken.TotalMilliseconds);
                            }
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Unlike the wrappers above, exceptions reach the caller; because Commit was never
        /// reached, disposing the transaction rolls it back.
        /// </summary>
        public static void ExecuteNonQuery(SqliteConnection connection, string createTableSql)
        {
            // Both objects are disposed in reverse order, the command first and then the
            // transaction.
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = createTableSql;
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        public static int ExecutePragma(SqliteConnection connection, string pragmaSql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = pragmaSql;
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens its own pooled read connection for one scalar check and disposes it before
        /// returning.
        /// </summary>
        public static bool HasRecords(ILogger logger, bool logTimeTaken,
            string connectionString, string writeActionName,
            Action<SqliteCommand> setupCommand)
        {
            long startingTick = Stopwatch.GetTimestamp();
            try
            {
                using (var connection = OpenReadConnection(connectionString, logger, logTimeTaken))
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // With deferred set to true this is a plain BEGIN, and it is never committed,
                    // so disposing it simply ends the read.
                    using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable, true))
                    {
                        command.Transaction = transaction;

                        setupCommand.Invoke(command);
                        // SQLite integers come back as Int64, so the cast expects a long. Example:
                        // a COUNT(*) of 3 gives true and 0 gives false. A value of any other type
                        // makes the cast throw, which leads to false.
                        var recs = command.ExecuteScalar();
                        // A null scalar (no rows, or a NULL value) counts as no records.
                        return recs != null && (long)recs > 0;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, whether opening, setup, execution or the cast, is logged and
                // reported as false, the same as an empty result.
                logger.Error(e, "Error {Operation}", writeActionName);
                return false;
            }
            finally
            {
                if (logger != null)
                {
                    var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                    if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                    {
                        logger.Warning("{Operation} took {ElapsedMs}ms", writeActionName, timeTaken.TotalMilliseconds);
                    }
                }
            }
        }

        public static int ExecuteCount(ILogger logger, bool logTimeTaken, string connectionString,
            string writeActionName, Action<SqliteCommand> setupCommand)
        {
            long startingTick = Stopwatch.GetTimestamp();
            try
            {
                using (var connection = OpenReadConnection(connectionString, logger, logTimeTaken))
                using (SqliteCommand command = connection.CreateCommand())
                {
                    using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable, true))
                    {
                        command.Transaction = transaction;

                        setupCommand.Invoke(command);
                        var recs = command.ExecuteScalar();
                        // Example: an Int64 of 12 becomes 12. A value above Int32.MaxValue makes
                        // Convert.ToInt32 throw an OverflowException, which the catch turns into
                        // 0.
                        return recs == null ? 0 : Convert.ToInt32(recs, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.Error(e, "Error {Operation}", writeActionName);
                // Errors give 0, the same value as an empty table, so callers cannot tell a failed
                // read from a count of zero.
                return 0;
            }
            finally
            {
                if (logger != null)
                {
                    var timeTaken = Stopwatch.GetElapsedTime(startingTick);
                    if (timeTaken.TotalMilliseconds >= TimeTakenWarningMilliseconds)
                    {
                        logger.Warning("{Operation} took {ElapsedMs}ms", writeActionName, timeTaken.TotalMilliseconds);
                    }
                }
            }
        }

        #region command parameter setup

        /// <summary>
        /// Builds an unbound parameter that allows nulls; the caller sets Value and adds it to the
        /// command's Parameters.
        /// </summary>
        public static SqliteParameter CreateCommandParameter(string name, SqliteType sqliteType, DbType dbType)
        {
            return new SqliteParameter
            {
                ParameterName = name,
                SqliteType = sqliteType,
                DbType = dbType,
                IsNullable = true
            };
        }

        public static SqliteParameter CreateTextCommandParameter(string name)
        {
            return CreateCommandParameter(name, SqliteType.Text, DbType.String);
        }

        public static SqliteParameter CreateIntegerCommandParameter(string name)
        {
            return CreateCommandParameter(name, SqliteType.Integer, DbType.Int64);
        }

        /// <summary>
        /// Decimals are stored as SQLite REAL, an 8-byte floating-point value, so they pass through
        /// double precision.
        /// </summary>
        public static SqliteParameter CreateDecimalCommandParameter(string name)
        {
            return CreateCommandParameter(name, SqliteType.Real, DbType.Decimal);
        }

        public static SqliteParameter CreateDoubleCommandParameter(string name)
        {
            return CreateCommandParameter(name, SqliteType.Real, DbType.Double);
        }

        /// <summary>
        /// Dates are declared with Integer storage; how a DateTime becomes a number depends on the
        /// Value the caller assigns.
        /// </summary>
        public static SqliteParameter CreateDateTimeAsIntCommandParameter(string name)
        {
            return CreateCommandParameter(name, SqliteType.Integer, DbType.DateTime);
        }

        #endregion
    }
}
