/*
 * Wraps one SQLite database file in a session that runs writes one at a time and lets reads use
 * their own connections. A single writer connection is opened in the constructor. Every write
 * method runs on that connection while holding a process-wide static lock, usually inside a
 * ReadCommitted transaction that commits on success and rolls back on failure. Read methods
 * instead open a fresh reader connection per call, often inside a deferred transaction, and take
 * no lock. Almost every method times itself with TimedEventLogger and sends failures to
 * LogDatabaseException, which classifies and throttles them. As a result, most methods swallow
 * errors and return default, apart from the two ExecuteCommand overloads, which let failures reach
 * the caller.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Events;
using Dalrotix.Data.Sqlite;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.Data
{
    /// <summary>
    /// Instances share the static write lock declared at the bottom, so two sessions in one process
    /// never write through these methods at the same time.
    /// </summary>
    public class MainDatabaseSession : IMainDatabaseSession, IDisposable
    {
        /// <summary>
        /// File names resolved against the data directory by DatabaseFilePath and
        /// BackupDatabaseFilePath; BackupDatabase(destinationPath, fileName) takes its own name
        /// instead.
        /// </summary>
        public const string DalrotixDatabase = "Dalrotix.sb";
        public const string BackupDalrotixDatabase = "Dalrotix_Backup.sb";
        public string ConnectionString { get; set; }
        /// <summary>
        /// Exposes the static locks; write methods here enter WriteConnectionLocker, so outside
        /// code holding it blocks every session's writes meanwhile.
        /// </summary>
        public Lock ReadConnectionLocker => _readConnectionLocker;
        public Lock WriteConnectionLocker => _writeConnectionLocker;

        /// <summary>
        /// Serilog message templates whose {FilePath} hole is filled with the path derived in
        /// LogDatabaseException; each template is also passed to UnclassifiedFailures.ShouldLog
        /// together with the exception and path.
        /// </summary>
        internal const string TimeoutTemplate = "IDbConnection Timeout. {FilePath}";
        internal const string UnclassifiedFailureTemplate = "Exception occurred in database session. {FilePath}";
        internal const string MessageMissingTemplate = "SqliteException message missing. {FilePath}";

        /// <summary>
        /// Opened once in the constructor and reused for every write, so it is only touched while
        /// holding _writeConnectionLocker; Dispose closes it under the same lock.
        /// </summary>
        private readonly SqliteConnection _writerConnection;
        public ILogger Logger { get; }
        private readonly bool _enableLogging = true;
        /// <summary>
        /// Per-instance flag, so a new session runs Migrate again.
        /// </summary>
        private bool _isMigrated;
        private readonly string _dataDirectoryPath;
        private IConnectionStringBuilder _connectionStringBuilder;

        public MainDatabaseSession(ILogger logger, string dataDirectoryPath,
            IConnectionStringBuilder connectionStringBuilder = null)
        {
            // ForContext tags every event from this session with the concrete type as its source
            // context.
            Logger = logger.ForContext(GetType()) ?? logger;
            _dataDirectoryPath = dataDirectoryPath;
            _connectionStringBuilder = connectionStringBuilder;
            
            // CreateConnectionString reads _dataDirectoryPath and _connectionStringBuilder, so
            // both assignments above must come first; a null builder is replaced there by the
            // shared one.
            ConnectionString = CreateConnectionString();
            _writerConnection = new SqliteConnection(ConnectionString);
            // The writer connection is opened eagerly and kept open for the session's lifetime;
            // reads never use it.
            _writerConnection.OpenConnection(false);
        }

        /// <summary>
        /// Each read gets its own connection opened with the reader flag, so reads need no lock and
        /// never queue behind the write lock; callers dispose it with using.
        /// </summary>
        private SqliteConnection CreateAndOpenReaderConnection()
        {
            var connection = new SqliteConnection(ConnectionString);
            connection.OpenConnection(reader: true);
            return connection;
        }

        /// <summary>
        /// Copies the live database into destinationPath/fileName with SQLite's online backup API
        /// rather than a file copy, giving a consistent snapshot. Failures are logged and
        /// swallowed, so the caller gets no signal that the copy failed.
        /// </summary>
        public void BackupDatabase(string destinationPath, string fileName)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.BackupDatabase", _enableLogging);
            try
            {
                // Logged before the lock is taken, so the message appears even when the backup
                // then waits behind a write.
                Logger.Information("Backing update database {FileName} into {Directory}", fileName, destinationPath);

                var destinationFilePath = Path.Combine(destinationPath, fileName);

                // Take the write lock for the whole snapshot so no concurrent write can
                // land on the source mid-backup. Mirrors the write path, which acquires
                // _writeConnectionLocker; the destination connection is opened while locked.
                using (_writeConnectionLocker.EnterScope())
                {
                    // A separate source connection is used instead of the shared writer, but the
                    // lock is still held, so writes through this class wait until the copy ends.
                    using var sourceConnection = new SqliteConnection(ConnectionString);
                    sourceConnection.OpenConnection(false);

                    // Pooling is off so the destination file handle is released on close, and
                    // ReadWriteCreate creates the file if absent. DefaultTimeout is the command
                    // timeout in seconds, here 360, or six minutes.
                    var csb = new SqliteConnectionStringBuilder
                    {
                        DataSource = destinationFilePath,
                        Mode = SqliteOpenMode.ReadWriteCreate,
                        Pooling = false,
                        Cache = SqliteCacheMode.Default,
                        DefaultTimeout = 360,
                        BrowsableConnectionString = true
                    };

                    // Open connection and ensure we close it when out of scope
                    // Need to open it while inside the using, otherwise we get leakage, so we cannot make a helper method.
                    using var destinationConnection = new SqliteConnection(csb.ConnectionString);
                    destinationConnection.OpenConnection(false);
                    // Copies every page of the source into the destination, replacing whatever the
                    // destination file held.
                    sourceConnection.BackupDatabase(destinationConnection);
                    destinationConnection.Close();
                    sourceConnection.Close();
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// Checkpoints the write-ahead log into the main file and then truncates the log to zero
        /// bytes; TRUNCATE may wait on other connections, while the write lock keeps this class's
        /// own writes out. Timing logs are off for both checkpoint methods.
        /// </summary>
        public void ExecuteTruncateWalCheckPoint()
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.ExecuteTruncateWalCheckPoint", false);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    _writerConnection.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// PASSIVE copies as many log frames as it can without waiting on other connections and
        /// leaves the log file in place, making it the non-blocking variant.
        /// </summary>
        public void ExecutePassiveWalCheckPoint()
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.ExecutePassiveWalCheckPoint", false);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    _writerConnection.Execute("PRAGMA wal_checkpoint(PASSIVE)");
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// The lambda returns a value so the generic Execute overload runs, wrapping TableUpdater
        /// in one write transaction that commits only if the whole update succeeds. That overload
        /// logs and swallows its own failures, so the catch here sees only what escapes it.
        /// </summary>
        public void MigrateDatabaseSchema()
        {
            try
            {
                Execute((connection, transaction) =>
                {
                    TableUpdater.UpdateMainDatabase(Logger, connection, transaction);
                    return true;
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to migrate main database schema for {DataSource}", _writerConnection.DataSource);
            }
        }

        /// <summary>
        /// Hands a fresh reader connection straight to the query object, with no transaction and no
        /// lock; on failure returns default, which is null for reference types.
        /// </summary>
        public TResult QueryWithAttach<TResult>(IDatabaseQueryWithAttach<TResult> query)
        {
            var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.QueryWithAttach", _enableLogging);
            try
            {
                using var connection = CreateAndOpenReaderConnection();
                return query.Execute(connection);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return default;
        }

        public void Migrate()
        {
            try
            {
                if (_isMigrated)
                {
                    return;
                }

                // The flag is set before the work, so a migration that throws is still marked
                // done, and later calls on this instance return at once without retrying.
                _isMigrated = true;
                // Only the "Main" migration folder from this assembly is applied. DatabaseMigrator
                // runs first and receives the connection string rather than the writer connection;
                // MigrateDatabaseSchema then updates tables through the writer.
                var folders = new List<string>() { "Main" };

                DatabaseMigrator.Up(Logger, ConnectionString, folders, typeof(MainDatabaseSession).Assembly);
                MigrateDatabaseSchema();
            }
            catch (Exception e)
            {
                Logger.Fatal(e, "Failed to migrate main database {DataSource}", _writerConnection.DataSource);
            }
        }
        
        public string CreateConnectionString()
        {
            var filePath = DatabaseFilePath();
            
            // The ??= stores the fallback builder in the field, so later calls reuse it instead of
            // reading the static provider again.
            _connectionStringBuilder ??= Dalrotix.Core.StaticServiceProvider.Common.ConnectionStringBuilder;
            
            return SqliteDatabaseHelper.ReadWriteConnectionString(_connectionStringBuilder, filePath);
        }

        /// <summary>
        /// Makes a raw byte copy of the database file into the fixed backup name in the same
        /// directory, without SQLite or the write lock. FileShare.ReadWrite lets the source open
        /// while SQLite holds it, and FileMode.Create overwrites an older backup.
        /// </summary>
        public void BackupDatabase()
        {
            var filePath = DatabaseFilePath();
            try
            {
                var backupFilePath = BackupDatabaseFilePath();
                
                using var sourceStream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

                using var destinationStream = new FileStream(
                    backupFilePath,
                    FileMode.Create);

                // Uses 64 * 1024 = 65,536-byte chunks. The loop ends when Read returns 0 at end of
                // file, and each Write copies only bytesRead bytes, so the last partial chunk is
                // not padded.
                var buffer = new byte[64 * 1024];
                int bytesRead;

                while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    destinationStream.Write(buffer, 0, bytesRead);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to back up database {FilePath}", filePath);
            }
        }

        public bool DoesDatabaseFileExists()
        {
            var filePath = DatabaseFilePath();
            return File.Exists(filePath);
        }

        /// <summary>
        /// Static form, so callers can locate the file without a session; for example, a directory
        /// named data yields data/Dalrotix.sb on Unix-like systems.
        /// </summary>
        public static string DatabaseFilePath(string dataDirectoryPath) => Path.Combine(dataDirectoryPath, DalrotixDatabase);
        public string DatabaseFilePath() => DatabaseFilePath(_dataDirectoryPath);
        public string BackupDatabaseFilePath() => Path.Combine(_dataDirectoryPath, BackupDalrotixDatabase);

        /// <summary>
        /// Runs the callback on the shared writer connection under the write lock but without a
        /// transaction, so each statement it issues commits by itself. The callback must leave the
        /// connection open because later writes reuse it.
        /// </summary>
        public void ExecuteWithAttach(Action<IDbConnection> doWork)
        {
            var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecuteWithAttach", _enableLogging);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    doWork(_writerConnection);
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// Non-generic form of QueryWithAttach: fresh reader connection, no transaction, no lock,
        /// and errors logged and swallowed.
        /// </summary>
        public void QueryWithAttach(Action<IDbConnection> doWork)
        {
            var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.QueryWithAttach", _enableLogging);
            try
            {
                using var connection = CreateAndOpenReaderConnection();
                doWork(connection);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// The deferred transaction takes no database lock until the first read, and all reads
        /// inside the callback see the same view of the database. It is never committed; disposal
        /// ends it.
        /// </summary>
        public void Query(Action<IDbConnection, IDbTransaction> doWork)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Query", _enableLogging);
            try
            {
                using var connection = CreateAndOpenReaderConnection();
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
                doWork(connection, transaction);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// Same as the void Query but returns the callback's result, or default when anything
        /// throws.
        /// </summary>
        public TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Query", _enableLogging);
            try
            {
                using var connection = CreateAndOpenReaderConnection();
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
                return doWork(connection, transaction);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return default;
        }

        /// <summary>
        /// Runs one scalar query through Dapper inside a deferred read transaction, with timing
        /// logged under the Query label; with no rows, Dapper yields default for TResult.
        /// </summary>
        public TResult ExecuteScalar<TResult>(string sql, object param = null)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Query", _enableLogging);
            try
            {
                using var connection = CreateAndOpenReaderConnection();
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
                return connection.ExecuteScalar<TResult>(sql, param, transaction);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return default;
        }

        /// <summary>
        /// Standard write path: take the lock, open a ReadCommitted transaction on the writer, and
        /// commit after the callback returns. An exception from the callback or the commit is
        /// rolled back first, then logged through this class's own LogDatabaseException and
        /// swallowed, so callers cannot tell success from failure.
        /// </summary>
        public void Execute(Action<IDbConnection, IDbTransaction> doWork)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Execute", _enableLogging);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    using var transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        doWork(_writerConnection, transaction);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // When the failure is a SqliteException the statement aborted and SQLite
                        // already rolled the big deferred transaction back to its savepoint, so
                        // the explicit Rollback reports "no transaction is active". Suppress that
                        // benign no-op instead of forcing a swallow at every call site.
                        SafeRollback(transaction);
                        LogDatabaseException(e, ConnectionString, Logger);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when entering the lock, beginning the transaction or the inner handlers
                // throw; the same outer pattern repeats in every write method and also logs and
                // swallows.
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        public void Execute(string sql, object param = null)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Execute", _enableLogging);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    using var transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        _writerConnection.Execute(sql, param, transaction);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // A failing statement whose text starts with "ALTER" is rolled back
                        // without logging. The match is ordinal and case-sensitive, so "alter
                        // table ..." or a leading space still logs.
                        if (!sql.StartsWith("ALTER", StringComparison.Ordinal))
                        {
                            DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
                        }

                        // See Execute overload: SqliteException aborts the statement, SQLite rolls
                        // the transaction back itself, so a bare Rollback logs "no transaction is
                        // active" per failed call. Suppress the benign no-op here centrally.
                        SafeRollback(transaction);
                    }
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// Runs entirely on the calling thread and returns Task.CompletedTask after the work ends;
        /// failures are logged and swallowed rather than stored in the task.
        /// </summary>
        public Task ExecuteAsync(Action<IDbConnection, IDbTransaction> doWork)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.ExecuteAsync", _enableLogging);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    // using SQLite, perform transactions as synchronous. This async Method is expected but 
                    // won't execute asynchronously
                    using var transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        doWork(_writerConnection, transaction);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Unlike Execute, this logs before rolling back; both happen before the
                        // lock is released.
                        LogDatabaseException(e, ConnectionString, Logger);
                        // See Execute overload: SqliteException aborts the statement, SQLite already
                        // rolled the transaction back, so a bare Rollback logs "no transaction is
                        // active" per failed call. Suppress the benign no-op here centrally.
                        SafeRollback(transaction);
                    }
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Hands the whole session to the command, which picks its own read or write methods. There
        /// is no catch here, so exceptions from the command reach the caller after the timing is
        /// logged.
        /// </summary>
        public void ExecuteCommand(IDatabaseProcessCommand command)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.ExecuteCommand", _enableLogging);
            try
            {
                command.Execute(this);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }

        /// <summary>
        /// Rethrows the failure recorded by RunCommand with its original stack trace. By then it
        /// has already been rolled back and logged, so a caller that logs it again records it
        /// twice.
        /// </summary>
        public void ExecuteCommand(IDatabaseCommand command)
        {
            var receipt = RunCommand(command, "DatabaseSession.ExecuteCommand");
            if (!receipt.Committed)
            {
                ExceptionDispatchInfo.Throw(receipt.Error!);
            }
        }

        /// <summary>
        /// Null is rejected before any lock or transaction is taken; other failures come back in
        /// the receipt instead of being thrown.
        /// </summary>
        public DatabaseCommandReceipt TryExecuteCommand(IDatabaseCommand command)
        {
            ArgumentNullException.ThrowIfNull(command);
            return RunCommand(command, "DatabaseSession.TryExecuteCommand");
        }

        /// <summary>
        /// Shared body of both IDatabaseCommand entry points. When the command fails, the
        /// transaction is rolled back before logging and a failed receipt carries the exception.
        /// Failures before the transaction exists, from entering the lock or BeginTransaction, also
        /// end as a failed receipt.
        /// </summary>
        private DatabaseCommandReceipt RunCommand(IDatabaseCommand command, string operationName)
        {
            var logger = new TimedEventLogger(Logger, operationName, _enableLogging);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    using var transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        command.Execute(_writerConnection, transaction);
                        transaction.Commit();
                        return DatabaseCommandReceipt.Success;
                    }
                    catch (Exception e)
                    {
                        SafeRollback(transaction);
                        DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
                        return DatabaseCommandReceipt.Failed(e);
                    }
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
                return DatabaseCommandReceipt.Failed(e);
            }
            finally
            {
                logger.LogTimeTaken();
            }
        }
        
        /// <summary>
        /// Returns the callback's result only after a successful commit. If the callback or commit
        /// throws, the change is rolled back and default comes back, so an int result of 0 can mean
        /// either a real 0 or a failure.
        /// </summary>
        public TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Execute", _enableLogging);
            try
            {
                using (_writeConnectionLocker.EnterScope())
                {
                    using var transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                    try
                    {
                        var result = doWork(_writerConnection, transaction);
                        transaction.Commit();
                        return result;
                    }
                    catch (Exception e)
                    {
                        LogDatabaseException(e, ConnectionString, Logger);
                        // See Execute overload: SqliteException aborts the statement, SQLite already
                        // rolled the transaction back, so a bare Rollback logs "no transaction is
                        // active" per failed call. Suppress the benign no-op here centrally.
                        SafeRollback(transaction);
                    }
                }
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return default;
        }

        public TResult Query<TResult>(IDatabaseQuery<TResult> query)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Query", _enableLogging);
            try
            {
                // No read lock is taken here because every query uses its own pooled connection.
                using var connection = CreateAndOpenReaderConnection();
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
                return query.Execute(connection, transaction);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return default;
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the query fails, so callers must check before
        /// enumerating. With the definition's default buffered flag, Dapper reads all rows into a
        /// list before the connection is disposed.
        /// </summary>
        public IEnumerable<TResult> Query<TResult>(CommandDefinition commandDefinition)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.Query", _enableLogging);
            try
            {
                // No read lock is taken here because every query uses its own pooled connection.
                using var connection = CreateAndOpenReaderConnection();
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
                return connection.Query<TResult>(commandDefinition);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return default;
        }

        /// <summary>
        /// Scalar read from a CommandDefinition on its own reader connection; returns default on
        /// any failure.
        /// </summary>
        public TResult ExecuteScalar<TResult>(CommandDefinition commandDefinition)
        {
            var logger = new TimedEventLogger(Logger, "DatabaseSession.ExecuteScalar", _enableLogging);
            try
            {
                // No read lock is taken here because every query uses its own pooled connection.
                using var connection = CreateAndOpenReaderConnection();
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
                return connection.ExecuteScalar<TResult>(commandDefinition);
            }
            catch (Exception e)
            {
                DatabaseSession.LogDatabaseException(e, ConnectionString, Logger);
            }
            finally
            {
                logger.LogTimeTaken();
            }

            return default;
        }

        // Suppress the benign "no transaction is active" error raised when SQLite has
        // already rolled the transaction back after a failed statement.
        private void SafeRollback(IDbTransaction transaction)
        {
            try
            {
                transaction.Rollback();
            }
            catch (Exception secondary)
            {
                // Logged at Debug so the expected no-op stays out of normal output; every caller
                // logs the original failure itself.
                Logger.Debug(secondary, "Rollback no-op; transaction already completed by the failed statement");
            }
        }

        /// <summary>
        /// Classifies a failure and decides whether and how loudly to log it, keeping repeated
        /// errors from flooding the log. The checks run in order and the first match returns, so an
        /// ObjectDisposedException is always dropped silently, and only SqliteExceptions with a
        /// message reach the message matching.
        /// </summary>
        public static void LogDatabaseException(Exception exception, string connectionString, ILogger logger)
        {
            var filePath = "Unknown";
            if (!string.IsNullOrEmpty(connectionString))
            {
                // Derives a readable path from the connection string; for example, "Data
                // Source=a.sb;Pooling=False" becomes "a.sb", while any other keywords stay in the
                // text. A null or empty string leaves "Unknown".
                filePath = connectionString.Replace(";Pooling=False", string.Empty);
                filePath = filePath.Replace("Data Source=", string.Empty);
            }

            if (exception is ObjectDisposedException)
            {
                return;
            }

            // Timeouts, non-SQLite exceptions and SqliteExceptions without a message each have
            // their own template. Each is logged at Error only when UnclassifiedFailures.ShouldLog
            // allows it for that template, exception and path.
            if (exception is TimeoutException)
            {
                if (DatabaseSession.UnclassifiedFailures.ShouldLog(logger, TimeoutTemplate, exception, filePath))
                {
                    logger.LogWithStackTrace(LogEventLevel.Error, exception, TimeoutTemplate, filePath);
                }

                return;
            }

            if (exception is not SqliteException ex)
            {
                if (DatabaseSession.UnclassifiedFailures.ShouldLog(logger, UnclassifiedFailureTemplate, exception, filePath))
                {
                    logger.LogWithStackTrace(LogEventLevel.Error, exception, UnclassifiedFailureTemplate, filePath);
                }

                return;
            }

            var message = ex.Message;
            if (string.IsNullOrEmpty(message))
            {
                if (DatabaseSession.UnclassifiedFailures.ShouldLog(logger, MessageMissingTemplate, ex, filePath))
                {
                    logger.LogWithStackTrace(LogEventLevel.Error, ex, MessageMissingTemplate, filePath);
                }

                return;
            }

            // Case-insensitive substring checks for severe conditions, so "Database Is Locked"
            // also matches. Any match ends the method in this block, whichever branch logs.
            if (message.IndexOf("full database", StringComparison.OrdinalIgnoreCase) > -1 ||
                message.IndexOf("disk is full", StringComparison.OrdinalIgnoreCase) > -1 ||
                message.IndexOf("not a database", StringComparison.OrdinalIgnoreCase) > -1 ||
                message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) > -1 ||
                message.IndexOf("disk image is malformed", StringComparison.OrdinalIgnoreCase) > -1)
            {
                if (message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    // Locking the shared set makes the check-and-add atomic across threads, so a
                    // locked database is reported at Fatal only the first time per path; Add
                    // returning false means the path was already reported.
                    lock (DatabaseSession.DatabaseLocked)
                    {
                        if (!DatabaseSession.DatabaseLocked.Add(filePath))
                        {
                            return;
                        }

                        logger?.LogWithStackTrace(LogEventLevel.Fatal, ex, "Database is locked: {FilePath}", filePath);
                    }
                }
                else if (message.IndexOf("malformed", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    logger?.LogWithStackTrace(LogEventLevel.Fatal, ex, "Database is malformed: {FilePath}", filePath);
                }
                else if (DatabaseSession.ShouldLogOnce(filePath, ex.SqliteErrorCode))
                {
                    logger?.LogWithStackTrace(LogEventLevel.Fatal, ex, "Disk space full {FilePath}", filePath);
                }

                return;
            }

            // Any other SqliteException is logged at Fatal under the same path-and-error-code
            // gate.
            if (DatabaseSession.ShouldLogOnce(filePath, ex.SqliteErrorCode))
            {
                logger?.LogWithStackTrace(LogEventLevel.Fatal, ex, "SqliteException: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Entering the write lock first makes Dispose wait for any write in progress on the shared
        /// connection before closing it; per-call read connections are unaffected.
        /// </summary>
        public void Dispose()
        {
            using (_writeConnectionLocker.EnterScope())
            {
                _writerConnection.Close();
                _writerConnection.Dispose();
            }
        }

        /// <summary>
        /// Static, so every MainDatabaseSession in the process shares one write lock, and writes
        /// from two sessions are serialized even when they point at different files.
        /// </summary>
        public static readonly Lock _writeConnectionLocker = new();
        public static readonly Lock _readConnectionLocker = new();
    }
}
