using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Common.IO;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Cqrs.Queries;
using Dalrotix.Data.Sqlite;
using static Dalrotix.Data.Sqlite.ConnectionExtensions;
using SQLitePCL;

namespace Dalrotix.Core.Data;

/// <summary>
/// Every member is static, and the methods whose first parameter is `this SqliteConnection` are
/// extension methods, so callers can write connection.RunCommand(...) in any file that imports this
/// namespace.
/// </summary>
public static class SqliteDatabaseHelper
{
    public static readonly string JournalModeWALPragma = "PRAGMA journal_mode = wal;";
    public static readonly string SynchronousNormalPragma = "PRAGMA synchronous = normal;";
    public static readonly string SynchronousOffPragma = "PRAGMA synchronous = off;";
    public static readonly string BusyTimeoutPragma = "PRAGMA busy_timeout = 5000;"; // 5 seconds
    /// <summary>
    /// In SQLite, read_uncommitted only changes behaviour for connections that use shared-cache
    /// mode.
    /// </summary>
    public static readonly string ReadUncommittedPragma = "PRAGMA read_uncommitted = true;"; 
    /// <summary>
    /// SQLite tries an automatic checkpoint when a commit leaves the WAL at 1000 pages or more. At
    /// a 4096-byte page size that is about 4 MB of WAL.
    /// </summary>
    public static readonly string WalAutoCheckpointPragma = "PRAGMA wal_autocheckpoint = 1000;"; // Pages (default)
    /// <summary>
    /// TRUNCATE copies the WAL into the database and then resets the WAL file to zero bytes.
    /// PASSIVE, below, checkpoints only what it can without waiting on other readers or writers.
    /// </summary>
    public static readonly string WalTruncatePragma = "PRAGMA wal_checkpoint(TRUNCATE);";
    public static readonly string WalPassivePragma = "PRAGMA wal_checkpoint(PASSIVE);";
    /// <summary>
    /// 67108864 = 64 × 1024 × 1024 bytes. This caps how large a journal or WAL file may stay on
    /// disk after a transaction or checkpoint. The 4 MB variant is 4 × 1024 × 1024 = 4194304.
    /// </summary>
    public static readonly string JournalSizeLimit64MBPragma = "PRAGMA journal_size_limit = 67108864;";
    public static readonly string JournalSizeLimit4MBPragma = "PRAGMA journal_size_limit = 4194304;";
    /// <summary>
    /// A positive cache_size counts pages; a negative value would count KiB.
    /// </summary>
    public static readonly string CacheSizePragma = "PRAGMA cache_size = 2000;"; 
    /// <summary>
    /// The memory-map limits are 64 × 1048576, 128 × 1048576 and 400 × 1048576 = 419430400 bytes.
    /// </summary>
    public static readonly string MmapSize64MBPragma = "PRAGMA mmap_size = 67108864;"; 
    public static readonly string MmapSize128MBPragma = "PRAGMA mmap_size = 134217728;"; 
    public static readonly string MmapSize400MBPragma = "PRAGMA mmap_size = 419430400;"; 

    /// <summary>
    /// Shared slow-call threshold for every timed method here. A call is logged as a warning when
    /// elapsed &gt;= 99 ms. For example, 98.7 ms is silent, while 150.9 ms is logged as 150 because
    /// the (long) cast truncates.
    /// </summary>
    public const int TimeTakenWarningMilliseconds = 99;

    /// <summary>
    /// Writer connection string. Pooling is off, so each Open creates a fresh native connection.
    /// DefaultTimeout becomes the default command timeout for commands created on the connection.
    /// The reader string differs only in using 60000 instead of 15000.
    /// </summary>
    public static string CreateWriterConnectionString(string dataSource) => new SqliteConnectionStringBuilder
    {
        Mode = SqliteOpenMode.ReadWriteCreate,
        DataSource = dataSource,
        Pooling = false,
        ForeignKeys = false,
        RecursiveTriggers = false,
        DefaultTimeout = 15000
    }.ConnectionString;

    /// <summary>
    /// These two extensions only forward to IConnectionStringBuilder.ReadOnly and ReadWrite; the
    /// string they return comes entirely from that builder.
    /// </summary>
    public static string ReadOnlyConnectionString(this IConnectionStringBuilder connectionStringBuilder, string dataSource) =>
        connectionStringBuilder.ReadOnly(dataSource);

    public static string ReadWriteConnectionString(this IConnectionStringBuilder connectionStringBuilder, string dataSource) =>
        connectionStringBuilder.ReadWrite(dataSource);
        
    /// <summary>
    /// Despite its name, this uses ReadWriteCreate, so opening it creates the database file when it
    /// is missing, just as the writer string does.
    /// </summary>
    public static string CreateReaderConnectionString(string dataSource) => new SqliteConnectionStringBuilder
    {
        Mode = SqliteOpenMode.ReadWriteCreate,
        DataSource = dataSource,
        Pooling = false,
        ForeignKeys = false,
        RecursiveTriggers = false,
        DefaultTimeout = 60000
    }.ConnectionString;
    
    /// <summary>
    /// Always use this pattern in the using statement:
    /// using (SqliteTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted))
    /// </summary>
    public static string CreateInMemoryConnectionString() => new SqliteConnectionStringBuilder
    {
        Mode = SqliteOpenMode.ReadWriteCreate,
        DataSource = ":memory:",
        Pooling = false,
        RecursiveTriggers = false,
        DefaultTimeout = 60000
    }
    .ConnectionString;
    
    public static SqliteConnection OpenWriteConnection(string connectionString, ILogger logger, bool logTimeTaken = false)
    {
        SqliteConnection connection = new SqliteConnection(connectionString);
        
        connection.OpenConnection(false);
        return connection;
    }
    
    /// <summary>
    /// Same as OpenWriteConnection except that it passes true to OpenConnection. Follow it with
    /// SetReadConnectionPragmas.
    /// </summary>
    public static SqliteConnection OpenReadConnection(string connectionString, ILogger logger,
        bool logTimeTaken = false)
    {
        SqliteConnection connection = new SqliteConnection(connectionString);

        connection.OpenConnection( true);
        return connection;
    }

    /// <summary>
    /// Registers a process-wide Dapper setting, so it affects every Dapper call in the process;
    /// call it during startup, before queries run.
    /// </summary>
    public static void InitSqliteDefaults()
    {
        InitSqlDateTypes();
    }

    private static void InitSqlDateTypes()
    {
        // Makes Dapper send string parameters as DbType.String.
        SqlMapper.AddTypeMap(typeof(string), DbType.String);
    }

    public static void SetWriteConnectionPragmas(this SqliteConnection connection, ILogger logger, bool logTimeTaken = false)
    {
        // Handle is null until the connection has been opened, so calling this before Open does
        // nothing and logs nothing.
        if (connection is null || connection.Handle is null)
        {
            return;
        }
        
        // Timing starts only after the guard, so a skipped call never triggers a slow-call
        // warning.
        long startTime = Stopwatch.GetTimestamp();
        sqlite3 x = connection.Handle;
        
        // sqlite3_exec reports failure through its return code and errMsg, neither of which is
        // read. Only exceptions thrown by the calls reach the catch.
        try
        {
            // https://www.sqlite.org/wal.html
            raw.sqlite3_exec(x, SqliteDatabaseHelper.JournalModeWALPragma, out string errMsg);
            
            // https://www.sqlite.org/pragma.html#pragma_synchronous
            raw.sqlite3_exec(x, SqliteDatabaseHelper.SynchronousNormalPragma, out errMsg);
            
            // https://sqlite.org/wal.html#ckpt
            raw.sqlite3_exec(x, SqliteDatabaseHelper.WalAutoCheckpointPragma, out errMsg);

            // https://www.sqlite.org/pragma.html#pragma_busy_timeout
            raw.sqlite3_exec(x, SqliteDatabaseHelper.BusyTimeoutPragma, out errMsg);
            
            // https://www.sqlite.org/pragma.html#pragma_journal_size_limit
            raw.sqlite3_exec(x, SqliteDatabaseHelper.JournalSizeLimit4MBPragma, out errMsg);
        }
        catch (Exception e)
        {
            logger.Error(e, "Error attempting to set SQLite write pragmas for {DataSource}", connection.DataSource);
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                // Uses the same >= 99 ms rule as every other timed method here.
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("SetWriteConnectionPragmas took {ElapsedMs}ms for {DataSource}",
                        (long)elapsed.TotalMilliseconds, connection.DataSource);
                }
            }
        }
    }

    /// <summary>
    /// Reader counterpart of SetWriteConnectionPragmas. It leaves journal_mode alone, since that
    /// comes from the file, and adds read_uncommitted and a 64 MB memory-map limit. It has the same
    /// null-handle guard and error handling.
    /// </summary>
    public static void SetReadConnectionPragmas(this SqliteConnection connection, ILogger logger, bool logTimeTaken = false)
    {
        if (connection is null || connection.Handle is null)
        {
            return;
        }
        
        long startTime = Stopwatch.GetTimestamp();
        sqlite3 x = connection.Handle;
        try
        { 
            // https://www.sqlite.org/pragma.html#pragma_synchronous
            raw.sqlite3_exec(x, SqliteDatabaseHelper.SynchronousNormalPragma, out string errMsg);

            // https://www.sqlite.org/pragma.html#pragma_busy_timeout
            raw.sqlite3_exec(x, SqliteDatabaseHelper.BusyTimeoutPragma, out errMsg);
            
            // https://www.sqlite.org/pragma.html#pragma_read_uncommitted
            raw.sqlite3_exec(x, SqliteDatabaseHelper.ReadUncommittedPragma, out errMsg);
            
            // https://sqlite.org/wal.html#ckpt
            raw.sqlite3_exec(x, SqliteDatabaseHelper.WalAutoCheckpointPragma, out errMsg);
            
            // https://www.sqlite.org/pragma.html#pragma_journal_size_limit
            raw.sqlite3_exec(x, SqliteDatabaseHelper.JournalSizeLimit4MBPragma, out errMsg);
            
            // https://www.sqlite.org/pragma.html#pragma_mmap_size
            raw.sqlite3_exec(x, SqliteDatabaseHelper.MmapSize64MBPragma, out errMsg);
        }
        catch (Exception e)
        {
            logger.Error(e, "Error attempting to set SQLite read pragmas for {DataSource}", connection.DataSource);
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("SetReadConnectionPragmas took {ElapsedMs}ms for {DataSource}",
                        (long)elapsed.TotalMilliseconds, connection.DataSource);
                }
            }
        }
    }
    
    /// <summary>
    /// Opens the existing file through the raw API, without a SqliteConnection, and sets WAL mode.
    /// WAL mode persists in the file, so connections opened later inherit it.
    /// </summary>
    private static void SetNewDatabasePragmas(string dataSourcePath, ILogger logger, bool logTimeTaken = false)
    {
        if (string.IsNullOrEmpty(dataSourcePath))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(dataSourcePath));
        }

        // The file must already exist; CreateDatabaseWithPragmas makes the empty file. Both
        // argument checks throw before the try, so they are not logged.
        if (!File.Exists(dataSourcePath))
        {
            throw new FileNotFoundException("The specified database file does not exist.", dataSourcePath);
        }
        
        // Registers the SQLitePCL native provider; the raw.* calls need a provider before they can
        // be used.
        SQLitePCL.Batteries_V2.Init();
        sqlite3 x = null;
        long startTime = Stopwatch.GetTimestamp();
        
        try
        {
            // A non-OK open throws inside the try. The catch logs that exception and does not
            // rethrow it, so the caller never sees it.
            int rc = raw.sqlite3_open(dataSourcePath, out x);
            if (rc != raw.SQLITE_OK)
            {
                throw new Exception("Setting new database pragmas failed. File could not be opened");
            }

            // https://www.sqlite.org/wal.html
            raw.sqlite3_exec(x, SqliteDatabaseHelper.JournalModeWALPragma, out string errMsg);
            
            // https://www.sqlite.org/pragma.html#pragma_synchronous
            raw.sqlite3_exec(x, SqliteDatabaseHelper.SynchronousNormalPragma, out errMsg);
        }
        catch (Exception e)
        {
            logger.Error(e, "Error attempting to set new database SQLite pragmas for {FilePath}", dataSourcePath);
        }
        finally
        {
            // This close runs even when the open failed, because sqlite3_open can hand back a
            // handle on error that still has to be closed.
            if (x is not null)
            {
                raw.sqlite3_close(x);
            }
            
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("Set new database SQLite pragmas took {ElapsedMs}ms for {FilePath}",
                        (long)elapsed.TotalMilliseconds, dataSourcePath);
                }
            }
        }
    }

    public static void Testing_ConnectionPragmas(string dataSource, ILogger logger, bool logTimeTaken)
    {
        SetNewDatabasePragmas(dataSource, logger, logTimeTaken);

        using SqliteConnection connection = OpenReadConnection(CreateReaderConnectionString(dataSource), logger, logTimeTaken);
        connection.QueryFirstOrDefault("PRAGMA synchronous", null);
        connection.QueryFirstOrDefault("PRAGMA journal_mode", null);
        connection.QueryFirstOrDefault("PRAGMA busy_timeout", null);
        connection.QueryFirstOrDefault("PRAGMA read_uncommitted", null);
        connection.QueryFirstOrDefault("PRAGMA wal_autocheckpoint", null);
        connection.QueryFirstOrDefault("PRAGMA journal_size_limit", null);
        connection.QueryFirstOrDefault("PRAGMA mmap_size", null);
    }

    public static void CreateDatabaseWithPragmas(string databasePath, ILogger logger, bool logTimeTaken)
    {
        if (string.IsNullOrEmpty(databasePath))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(databasePath));
        }

        if (File.Exists(databasePath))
        {
            logger.Information("Database already exists at {FilePath}", databasePath);
            return;
        }

        if (!File.Exists(databasePath))
        {
            logger.Information("Creating database at {FilePath}", databasePath);
            // The using closes the FileStream right after the permissions are set, so the file is
            // not held open when SQLite later opens it.
            using (File.Create(databasePath))
            {
                FilePermissions.Set(databasePath, FilePermissionMode.Default0777);
            }
        }
        
        // Confirms the file really exists; if creation silently failed, the caller gets a
        // FileNotFoundException instead of a later open error.
        if (!File.Exists(databasePath))
        {
            logger.Debug("Failed to create database at {FilePath}", databasePath);
            throw new FileNotFoundException("Database does not exist.", databasePath);
        }
        
        logger.Information("Created database at {FilePath}", databasePath);
    }
    
    /// <summary>
    /// Side effect: creates dataDirectory if needed, so the returned path is ready to open.
    /// Example: ("/data", "app.db") gives "/data/app.db". If databaseName is a rooted path,
    /// Path.Combine returns it unchanged.
    /// </summary>
    public static string BuildDataSourcePath(string dataDirectory, string databaseName)
    {
        if (string.IsNullOrEmpty(dataDirectory))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(dataDirectory));
        }
        
        if (string.IsNullOrEmpty(databaseName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(databaseName));
        }
		
        DirectoryManager.CreateDirectory(dataDirectory);
        return Path.Combine(dataDirectory, databaseName);
    }
	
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
		
        // Database files for this path go into a "cache" subfolder. Example: ("/data", "app.db")
        // gives "/data/cache/app.db", and both folders are created as needed.
        string cacheDirectory = Path.Combine(dataDirectory, "cache");
        DirectoryManager.CreateDirectory(cacheDirectory);

        return Path.Combine(cacheDirectory, databaseName);
    }

    /// <summary>
    /// Empties every Microsoft.Data.Sqlite pool in the process. It then runs a full blocking
    /// garbage collection and waits, so finalizers of objects no longer referenced have run before
    /// it returns. Any exception is discarded.
    /// </summary>
    public static void ClearConnectionPools()
    {
        // Clear all connection pools and force garbage collection
        try
        {
            SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        catch
        {
            // Ignore errors - cleanup is best effort
        }
    }

    public static void CloseAndDisposeDatabase(this SqliteConnection connection, ILogger logger)
    {
    }
    
    public static void DisposeConnection(SqliteConnection connection)
    {
        // Clear this specific connection's pool and force GC to release Dapper query results
        // This is more targeted than ClearAllPools and avoids interfering with other connections
        try
        {
            // The pool is cleared before Dispose, and the GC pass then runs finalizers. The caller
            // must not use the connection afterwards, and any failure is discarded silently.
            SqliteConnection.ClearPool(connection);
            connection.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        catch
        {
            // Ignore errors - cleanup is best effort
        }
    }

    /// <summary>
    /// Runs a Dapper query inside a write transaction and commits it, so changes the query makes
    /// persist. On any exception it rolls back, logs, and returns default(TResult). A caller cannot
    /// tell that apart from a query that legitimately returned default.
    /// </summary>
    public static TResult RunExecuteQuery<TResult>(this SqliteConnection connection, IDapperQuery<TResult> query, ILogger logger, bool logTimeTaken = false)
    {
        // A blank QueryName throws here, before any transaction opens. nameof(query.QueryName)
        // gives the parameter name "QueryName".
        if (string.IsNullOrEmpty(query.QueryName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(query.QueryName));
        }
        
        TResult result = default;
        long startTime = Stopwatch.GetTimestamp();
        
        // The second argument false means a non-deferred transaction (BEGIN IMMEDIATE). It takes
        // SQLite's write lock at the start, so contention shows up here rather than midway through
        // the query.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable, false);
        
        try
        {
            result = query.Execute(connection, transaction);
            transaction.Commit();
        }
        catch (Exception e)
        {
            // The log below is skipped when logger is null, so with a null logger a failure is
            // completely silent.
            transaction.Rollback();

            if (logger is not null)
            {
                logger.Error(e, "{Operation} failed for {DataSource}", query.QueryName, connection.DataSource);
            }
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}", query.QueryName,
                        (long)elapsed.TotalMilliseconds, connection.DataSource);
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Read-only counterpart: deferred (true), so no lock is taken until the first read. It is
    /// never committed; the transaction is disposed when the method returns, which rolls it back,
    /// so nothing written through it persists.
    /// </summary>
    public static TResult RunQuery<TResult>(this SqliteConnection connection, IDapperQuery<TResult> query, ILogger logger, bool logTimeTaken = false)
    {
        if (string.IsNullOrEmpty(query.QueryName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(query.QueryName));
        }
        
        TResult result = default;
        long startTime = Stopwatch.GetTimestamp();
        
        // With ReadUncommitted, Microsoft.Data.Sqlite turns on read_uncommitted for this
        // connection.
        using var transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted, true);

        try
        {
            result = query.Execute(connection, transaction);
        }
        catch (Exception e)
        {
            if (logger is not null)
            {
                logger.Error(e, "{Operation} failed for {DataSource}", query.QueryName, connection.DataSource);
            }
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}", query.QueryName,
                        (long)elapsed.TotalMilliseconds, connection.DataSource);
                }
            }
        }
        
        return result;
    }
        
    /// <summary>
    /// Runs an ISqliteQuery on a plain SqliteCommand without opening a transaction. If the
    /// connection already has a pending transaction, Microsoft.Data.Sqlite refuses to execute a
    /// command whose Transaction is unset. That failure is logged and default(TResult) is returned.
    /// </summary>
    public static TResult RunQuery<TResult>(this SqliteConnection connection, ISqliteQuery<TResult> query, ILogger logger, bool logTimeTaken = false)
    {
        if (string.IsNullOrEmpty(query.QueryName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(query.QueryName));
        }

        TResult result = default;
        long startTime = Stopwatch.GetTimestamp();
        
        try
        {
            using SqliteCommand command = connection.CreateCommand();
                
            // The command is created fresh for each call and disposed when the try block exits, so
            // the query must not keep it.
            result = query.Execute(command);
        }
        catch (Exception e)
        {
            if (logger is not null)
            {
                logger.Error(e, "{Operation} failed for {DataSource}", query.QueryName, connection.DataSource);
            }
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}", query.QueryName,
                        (long)elapsed.TotalMilliseconds, connection.DataSource);
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Runs an ISqliteCommand in an immediate transaction and commits it. On any exception it rolls
    /// back, logs, and returns default(TResult).
    /// </summary>
    public static TResult RunCommand<TResult>(this SqliteConnection connection, ISqliteCommand<TResult> command, ILogger logger, bool logTimeTaken = false)
    {
        if (string.IsNullOrEmpty(command.CommandName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(command.CommandName));
        }

        TResult result = default;
        
        // A connection that is not Open returns default immediately, with no log and no timing.
        // Only the blank-name check above throws.
        if (connection.State != ConnectionState.Open)
        {
            return result;
        }
        
        long startTime = Stopwatch.GetTimestamp();
        
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable, false);
        
        try
        {
            using SqliteCommand sqliteCommand = connection.CreateCommand();
            
            // Microsoft.Data.Sqlite requires commands to carry the connection's pending
            // transaction, so it is attached before the command object sees it.
            sqliteCommand.Transaction = transaction;
            
            result = command.Execute(sqliteCommand);
            
            transaction.Commit();
        }
        catch (Exception e)
        {
            transaction.Rollback();

            if (logger is not null)
            {
                logger.Error(e, "{Operation} failed for {DataSource}", command.CommandName, connection.DataSource);
            }
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}", command.CommandName,
                        (long)elapsed.TotalMilliseconds, connection.DataSource);
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Dapper variant of RunCommand. The command receives the connection and transaction and must
    /// pass that transaction to its Dapper calls, or they run outside it. Unlike the ISqliteCommand
    /// overload, it has no connection-state check, so a closed connection fails in
    /// BeginTransaction, outside the try.
    /// </summary>
    public static TResult RunCommand<TResult>(this SqliteConnection connection, IDapperCommand<TResult> command, ILogger logger, bool logTimeTaken = false)
    {
        if (string.IsNullOrEmpty(command.CommandName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(command.CommandName));
        }

        TResult result = default;
        
        long startTime = Stopwatch.GetTimestamp();
        
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable, false);
        
        try
        {
            using SqliteCommand sqliteCommand = connection.CreateCommand();

            result = command.Execute(connection, transaction);
            
            transaction.Commit();
        }
        catch (Exception e)
        {
            transaction.Rollback();

            if (logger is not null)
            {
                logger.Error(e, "{Operation} failed for {DataSource}", command.CommandName, connection.DataSource);
            }
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}", command.CommandName,
                        (long)elapsed.TotalMilliseconds, connection.DataSource);
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// The setUpCommand delegate fills in CommandText and parameters, and the method reads the
    /// first column of the first row as an int. Example: a statement returning a first row of 42
    /// gives 42. A statement returning no rows, or any failure (rolled back and logged), gives 0.
    /// </summary>
    public static int ExecuteAndReturnIntCommand(this SqliteConnection connection, ILogger logger, bool logTimeTaken,
        string writeActionName, Action<SqliteCommand> setUpCommand)
    {
        if (string.IsNullOrEmpty(writeActionName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(writeActionName));
        }

        int result = default;
        
        long startTime = Stopwatch.GetTimestamp();

        using (SqliteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable, false))
        {
            try
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    setUpCommand(command);

                    // The reader is disposed inside the using, before Commit, so the statement has
                    // finished before the transaction ends.
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            result = reader.GetInt32(0);
                        }
                    }

                    // The commit runs only after the value has been read. An exception while
                    // reading skips the commit and goes to the rollback in the catch.
                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                transaction.Rollback();

                if (logger is not null)
                {
                    logger.Error(e, "{Operation} failed for {DataSource}", writeActionName,
                        connection.DataSource);
                }
            }
            finally
            {
                if (logger is not null)
                {
                    TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                    if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                    {
                        logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}",
                            writeActionName, (long)elapsed.TotalMilliseconds, connection.DataSource);
                    }
                }
            }

            return result;
        }
    }
    
    /// <summary>
    /// The writeAction delegate configures the command, which runs in an immediate transaction. The
    /// method returns ExecuteNonQuery's row count. Example: an UPDATE matching 3 rows returns 3 and
    /// commits. On failure it rolls back, logs, and returns 0, so 0 can mean either no rows changed
    /// or an error.
    /// </summary>
    public static int ExecuteNonQueryCommand(this SqliteConnection connection, ILogger logger, bool logTimeTaken,
        string writeActionName, Action<SqliteCommand> writeAction)
    {
        if (string.IsNullOrEmpty(writeActionName))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(writeActionName));
        }

        int rowsAffected = 0;
        long startTime = Stopwatch.GetTimestamp();

        using (SqliteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable, false))
        {
            using var command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction;

                writeAction(command);
                // The count is assigned before Commit, so a failure during commit still returns 0,
                // because the catch leaves rowsAffected at 0 only when ExecuteNonQuery itself
                // threw. Otherwise it keeps the count from a statement that was rolled back.
                rowsAffected = command.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Rollback();

                if (logger is not null)
                {
                    logger.Error(e, "{Operation} failed for {DataSource}", writeActionName,
                        connection.DataSource);
                }
            }
            finally
            {
                if (logger is not null)
                {
                    TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                    if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                    {
                        logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}",
                            writeActionName, (long)elapsed.TotalMilliseconds, connection.DataSource);
                    }
                }
            }

            return rowsAffected;
        }
    }
    
    /// <summary>
    /// Execute multiple SQL statements (e.g. multiple CREATE TABLE statements or ALTER COLUMN statements)
    /// batch all of your commands into one string separated by semicolons, e.g:
    /// CREATE TABLE Foo(ID int, Name string);
    /// CREATE TABLE Bar(ID int, Fname string, Lname string)
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="createTableSql"></param>
    public static void ExecuteNonQuery(SqliteConnection connection, string createTableSql)
    {
        // There is no catch here. An exception from any statement propagates, and disposing the
        // uncommitted transaction rolls back the whole batch, so either every statement applies or
        // none does.
        using (SqliteTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable, false))
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;

            command.CommandText = createTableSql;
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }

    /// <summary>
    /// Execute a pragma without being in a transaction
    /// Needed to set the database-level PRAGMAS 
    /// https://www.sqlite.org/pragma.html#pragma_journal_mode
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="pragmaSql"></param>
    /// <returns></returns>
    public static int ExecutePragma(SqliteConnection connection, string pragmaSql)
    {
        // Need to do this as when we use (SqliteTransaction transaction = connection.BeginTransaction())
        // below, the PRAGMAs get run in the transaction, which does not allow this as they are ignored
        using (var command = connection.CreateCommand())
        {
            command.CommandText = pragmaSql;

            return command.ExecuteNonQuery();
        }
    }
    
    /// <summary>
    /// Check if a SELECT query returns any records - returns true if at least 1 record is found
    /// </summary>
    public static bool HasRecords(ILogger logger, bool logTimeTaken, string connectionString, string writeActionName,
        Action<SqliteCommand> setupCommand)
    {
        // Each call opens, uses and disposes its own reader connection from connectionString. The
        // using declarations dispose the transaction, command and connection in reverse order when
        // the method exits.
        string dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
        long startTime = Stopwatch.GetTimestamp();
        
        try
        {
            using SqliteConnection connection = OpenReadConnection(connectionString, logger, logTimeTaken);
            using SqliteCommand command = connection.CreateCommand();
            // A deferred, read-only transaction. It is never committed; disposing it ends the
            // read.
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable, true);
            command.Transaction = transaction;

            setupCommand(command);
        
            // ExecuteScalar returns the first column of the first row, or null when there is no
            // row.
            var res = command.ExecuteScalar(); // (long) will return 1 for TRUE, 0 for FALSE
            // Example: "SELECT EXISTS(...)" yields 1L and returns true, and no row returns false.
            // A first column that is not a boxed long makes the unboxing cast throw, which the
            // catch turns into false.
            return res is not null && (long)res > 0;
        }
        catch (Exception e)
        {
            logger.Error(e, "{Operation} failed for {DataSource}", writeActionName, dataSource);
            return false;
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}", writeActionName,
                        (long)elapsed.TotalMilliseconds, dataSource);
                }
            }
        }
        
    }
    
    /// <summary>
    /// Execute a count query and return the count
    /// </summary>
    public static int ExecuteCount(ILogger logger, bool logTimeTaken, string connectionString, string writeActionName,
        Action<SqliteCommand> setupCommand)
    {
        // Same connection and transaction pattern as HasRecords, but the scalar is converted to an
        // int.
        string dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
        long startTime = Stopwatch.GetTimestamp();
        
        try
        {
            using SqliteConnection connection = OpenReadConnection(connectionString, logger, logTimeTaken);
            using SqliteCommand command = connection.CreateCommand();
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable, true);
            command.Transaction = transaction;

            setupCommand(command);
        
            var res = command.ExecuteScalar();
            // Convert.ToInt32 accepts the boxed long SQLite returns, for example 12L gives 12. A
            // value above int.MaxValue throws an OverflowException, which the catch turns into 0,
            // and so does an empty result.
            return res is null ? 0 : Convert.ToInt32(res, CultureInfo.InvariantCulture);
        }
        catch (Exception e)
        {
            logger.Error(e, "{Operation} failed for {DataSource}", writeActionName, dataSource);
            return 0;
        }
        finally
        {
            if (logger is not null)
            {
                TimeSpan elapsed = Stopwatch.GetElapsedTime(startTime);
                if (elapsed.TotalMilliseconds >= SqliteDatabaseHelper.TimeTakenWarningMilliseconds)
                {
                    logger.Warning("{Operation} took {ElapsedMs}ms for {DataSource}", writeActionName,
                        (long)elapsed.TotalMilliseconds, dataSource);
                }
            }
        }
    }
    
    // used for parameterized SQL queries
    // check out this link for all SQLite types: https://msdn.microsoft.com/en-us/library/ls1dtedw(v=vs.110).aspx#BKMK_TypeName
    public static SqliteParameter CreateCommandParameter(string name, SqliteType sqliteType, DbType dbType) =>
        new()
        {
            ParameterName = name, 
            SqliteType = sqliteType, 
            DbType = dbType, 
            IsNullable = true
        };
    /// <summary>
    /// These shorthands fix common SQLite and DbType pairings. Each parameter is nullable and has
    /// no Value yet, so the caller assigns Value before executing.
    /// </summary>
    public static SqliteParameter CreateTextCommandParameter(string name) =>
        CreateCommandParameter(name, SqliteType.Text, DbType.String);
    public static SqliteParameter CreateIntegerCommandParameter(string name) =>
        CreateCommandParameter(name, SqliteType.Integer, DbType.Int64);
    /// <summary>
    /// Decimals are stored as SQLite REAL, an 8-byte floating-point value, so digits beyond double
    /// precision are lost.
    /// </summary>
    public static SqliteParameter CreateDecimalCommandParameter(string name) =>
        CreateCommandParameter(name, SqliteType.Real, DbType.Decimal);
    public static SqliteParameter CreateDoubleCommandParameter(string name) =>
        CreateCommandParameter(name, SqliteType.Real, DbType.Double);
    /// <summary>
    /// Pairs INTEGER storage with DbType.DateTime.
    /// </summary>
    public static SqliteParameter CreateDateTimeAsIntCommandParameter(string name) =>
        CreateCommandParameter(name, SqliteType.Integer, DbType.DateTime);
}
