/*
 * Wraps a SQLite database file behind IDatabaseSession. Most methods open a fresh connection from
 * ConnectionString, run caller-supplied work inside a transaction and send every exception to
 * LogDatabaseException instead of rethrowing it, so a failure shows up as a default result, null
 * or a failed receipt. Writes, checkpoints, backups and saved-query fetches all enter the
 * subclass-supplied ConnectionLocker, so they run one at a time; plain reads open deferred
 * transactions without taking that lock. The attach methods instead reuse the long-lived reader or
 * writer connection, each behind its own lock. Saved query results are stored as JSON rows in the
 * SavedQuery table and mirrored in an in-memory dictionary keyed by query name.
 */
namespace Dalrotix.Core.Data;

using System.Collections.Concurrent;
using System.Data;
using global::Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Common.Logging;
using Dalrotix.Data.Sqlite;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

/// <summary>
/// Subclasses supply ConnectionLocker and the two migration methods. ConnectionString must be set
/// before any call, because every method except the attach ones builds its own connection from it.
/// </summary>
public abstract class DatabaseSession : IDatabaseSession
{
    /// <summary>
    /// The {database} placeholder in these templates is filled with the connection string after
    /// LogDatabaseException strips ";Pooling=False" and "Data Source=" from it.
    /// </summary>
    internal const string TimeoutTemplate = "IDbConnection Timeout. {database}";
    internal const string UnclassifiedFailureTemplate = "Exception occurred in database session. {database}";
    internal const string MessageMissingTemplate = "SqliteException message missing. {database}";
    /// <summary>
    /// Static and shared by every session. It holds bare database names for "database is locked"
    /// events and "name::code" keys from ShouldLogOnce. All access in this class locks on the set
    /// itself, because HashSet is not thread-safe.
    /// </summary>
    public static HashSet<string> DatabaseLocked = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Decides whether timeout, non-Sqlite and message-less failures are logged again. Being
    /// static, repeats are judged across all session instances together.
    /// </summary>
    internal static readonly RepeatedEventLog UnclassifiedFailures = new();

    /// <summary>
    /// Readonly and true, so timing is logged for most operations. The checkpoint methods pass
    /// enabled: false explicitly instead of using this field.
    /// </summary>
    private readonly bool _enableLogging = true;
    /// <summary>
    /// Used only by the attach query methods, always under _readerConnectionLocker, so one caller
    /// uses it at a time. It is never opened or disposed in this class.
    /// </summary>
    private readonly SqliteConnection _readerConnection;
    private readonly Lock _readerConnectionLocker = new();
    /// <summary>
    /// Used only by ExecuteWithAttach under _writeConnectionLocker.
    /// </summary>
    private readonly SqliteConnection _writerConnection;
    private readonly Lock _writeConnectionLocker = new();

    /// <summary>
    /// Maps a query name to the raw JSON last read from SavedQuery. It stores an empty string when
    /// no row existed, so a name that was missing is not looked up in the table again.
    /// DeleteSavedQueryCache replaces the whole dictionary rather than clearing it.
    /// </summary>
    private Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly Lock _cacheLocker = new();

    /// <summary>
    /// The context makes log events carry the concrete subclass type, not DatabaseSession.
    /// </summary>
    protected DatabaseSession(Serilog.ILogger logger) => this.Logger = logger.ForContext(this.GetType());

    public string ConnectionString { get; set; }

    public Serilog.ILogger Logger { get; }

    /// <summary>
    /// Every write path, checkpoint, backup and saved-query fetch enters this lock, so all of them
    /// are serialised against each other for as long as a subclass returns the same instance.
    /// </summary>
    public abstract Lock ConnectionLocker { get; }

    public Lock ReadConnectionLocker => this._readerConnectionLocker;

    public Lock WriteConnectionLocker => this._writeConnectionLocker;

    /// <summary>
    /// Copies the live database into destinationPath/fileName using SQLite's online backup.
    /// ConnectionLocker is held for the whole copy, so no session write can interleave with it.
    /// Errors are only logged, so the caller gets no signal that the copy failed.
    /// </summary>
    public void BackupDatabase(string destinationPath, string fileName)
    {
        var eventLogger = new TimedEventLogger(this.Logger, "DatabaseSession.BackupDatabase", this._enableLogging);
        try
        {
            this.Logger.Information("Backing update database {FileName} into {Directory}", fileName, destinationPath);
            var newDatabasePath = Path.Combine(destinationPath, fileName);

            using (this.ConnectionLocker.EnterScope())
            using (var sourceConnection = new SqliteConnection(this.ConnectionString))
            {
                sourceConnection.OpenConnection(enableForeignKeys: false);

                // ReadWriteCreate creates the destination file if it is absent. Pooling is off, so
                // closing the connection releases the file handle instead of parking it in the
                // pool. DefaultTimeout is in seconds and gives commands up to six minutes.
                var destinationBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = newDatabasePath,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false,
                    Cache = SqliteCacheMode.Default,
                    DefaultTimeout = 360,
                    BrowsableConnectionString = true
                };

                using var destinationConnection = new SqliteConnection(destinationBuilder.ConnectionString);
                destinationConnection.OpenConnection(enableForeignKeys: false);

                // Copies every page of the source into the destination, replacing whatever content
                // the destination file already had.
                sourceConnection.BackupDatabase(destinationConnection);

                destinationConnection.Close();
                sourceConnection.Close();
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>
    /// A TRUNCATE checkpoint copies WAL frames into the main file, waits on readers through the
    /// busy handler and then shrinks the WAL file to zero bytes. Holding ConnectionLocker keeps
    /// this session's writers out while it runs.
    /// </summary>
    public void ExecuteTruncateWalCheckPoint()
    {
        var eventLogger = new TimedEventLogger(this.Logger, "DatabaseSession.ExecuteTruncateWalCheckPoint", enabled: false);

        try
        {
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);
                connection.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    public void ExecutePassiveWalCheckPoint()
    {
        var eventLogger = new TimedEventLogger(this.Logger, "DatabaseSession.ExecutePassiveWalCheckPoint", enabled: false);

        try
        {
            // Using ConnectionLocker for mutual exclusion with Execute operations.
            // PASSIVE checkpointing is safer than TRUNCATE as it doesn't require exclusive access,
            // allowing other connections to proceed. It attempts to checkpoint as many frames as possible.
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);
                connection.Execute("PRAGMA wal_checkpoint(PASSIVE)");
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Runs the query on the shared reader connection while holding the reader lock. On failure it
    /// returns default(TResult), which callers cannot tell apart from a genuine default result.
    /// </summary>
    public TResult QueryWithAttach<TResult>(IDatabaseQueryWithAttach<TResult> query)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(ProcessDatabaseSession)}.{nameof(QueryWithAttach)}", this._enableLogging);

        try
        {
            using (this._readerConnectionLocker.EnterScope())
            {
                return query.Execute(this._readerConnection);
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// No transaction is created here, so doWork is responsible for its own transaction handling on
    /// the writer connection. Exceptions are logged and not rethrown.
    /// </summary>
    public void ExecuteWithAttach(Action<IDbConnection> doWork)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(ProcessDatabaseSession)}.{nameof(ExecuteWithAttach)}", this._enableLogging);

        try
        {
            using (this._writeConnectionLocker.EnterScope())
            {
                doWork(this._writerConnection);
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Same as the generic overload but with no result. A failure inside doWork is only logged.
    /// </summary>
    public void QueryWithAttach(Action<IDbConnection> doWork)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(ProcessDatabaseSession)}.{nameof(QueryWithAttach)}", this._enableLogging);

        try
        {
            using (this._readerConnectionLocker.EnterScope())
            {
                doWork(this._readerConnection);
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Opens a new connection on every call and takes no session lock, so it can run alongside
    /// locked writers. Nothing commits the transaction: disposing it rolls back, so any writes
    /// doWork makes are discarded.
    /// </summary>
    public void Query(Action<IDbConnection, IDbTransaction> doWork)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Query)}", this._enableLogging);

        try
        {
            using var connection = new SqliteConnection(this.ConnectionString);
            connection.OpenConnection();

            // A deferred transaction takes no database lock until its first statement runs.
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
            doWork(connection, transaction);
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    public TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Query)}", this._enableLogging);

        // Stays default and is returned only when the catch block ran. The success path returns
        // from inside the try.
        TResult result = default;

        try
        {
            using var connection = new SqliteConnection(this.ConnectionString);
            connection.OpenConnection();

            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
            return doWork(connection, transaction);
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return result;
    }

    /// <summary>
    /// Foreign keys are left off for this connection. The value comes from Dapper's ExecuteScalar,
    /// and default(TResult) is returned on any failure.
    /// </summary>
    public TResult ExecuteScalar<TResult>(string sql, object param = null)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Query)}", this._enableLogging);

        try
        {
            using var connection = new SqliteConnection(this.ConnectionString);
            connection.OpenConnection(enableForeignKeys: false);

            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
            return connection.ExecuteScalar<TResult>(sql, param, transaction);
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return default;
    }

    public abstract void Migrate();

    public abstract void MigrateDatabaseSchema();

    /// <summary>Performs work.</summary>
    public void Execute(Action<IDbConnection, IDbTransaction> doWork)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Execute)}", this._enableLogging);

        try
        {
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);

                // Unlike the read paths, this transaction is not deferred.
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    doWork(connection, transaction);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    this.SafeRollback(transaction);
                    DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
                }
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>Executes a sql.</summary>
    /// <param name="sql">The sql to execute.</param>
    /// <param name="param">The parameters to pass to the query.</param>
    public void Execute(string sql, object param = null)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Execute)}", this._enableLogging);
        try
        {
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);

                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    connection.Execute(sql, param, transaction);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Unfortunately, we still frequently get SqliteException when altering - we don't log it if altering - it's usually concurrent db access
                    if (!sql.StartsWith("ALTER", StringComparison.Ordinal))
                    {
                        DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
                    }

                    this.SafeRollback(transaction);
                }
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>Performs work.</summary>
    /// <param name="doWork">The anonymous function to execute.</param>
    public Task ExecuteAsync(Action<IDbConnection, IDbTransaction> doWork)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(ExecuteAsync)}", this._enableLogging);
        try
        {
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);

                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    doWork(connection, transaction);
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
                    this.SafeRollback(transaction);
                }
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return Task.CompletedTask;
    }

    /// <summary>Executes the process command.</summary>
    /// <param name="command">The command.</param>
    public void ExecuteCommand(IDatabaseProcessCommand command)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(ExecuteCommand)}", this._enableLogging);
        try
        {
            command.Execute(this);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>
    ///     Executes a database command inside a transaction using the standard session <see cref="ConnectionLocker"/>,
    ///     rolling back and logging on failure.
    /// </summary>
    /// <param name="command">The command to execute.</param>
    public void ExecuteCommand(IDatabaseCommand command) =>
        this.RunCommand(command, $"{nameof(DatabaseSession)}.{nameof(ExecuteCommand)}");

    /// <summary>
    /// A null command throws before any lock is taken. A null passed to the void ExecuteCommand
    /// overload instead fails inside RunCommand and is only logged.
    /// </summary>
    public DatabaseCommandReceipt TryExecuteCommand(IDatabaseCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        return this.RunCommand(command, $"{nameof(DatabaseSession)}.{nameof(TryExecuteCommand)}");
    }

    /// <summary>
    /// Returns Success only after Commit succeeds. A failure inside the command or at commit is
    /// rolled back and returned as Failed(ex). A failure in taking the lock or opening the
    /// connection comes back from the outer catch as Failed(ex), with no rollback attempted.
    /// </summary>
    private DatabaseCommandReceipt RunCommand(IDatabaseCommand command, string operationName)
    {
        var eventLogger = new TimedEventLogger(this.Logger, operationName, this._enableLogging);
        try
        {
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);

                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    command.Execute(connection, transaction);
                    transaction.Commit();
                    return DatabaseCommandReceipt.Success;
                }
                catch (Exception ex)
                {
                    DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
                    this.SafeRollback(transaction);
                    return DatabaseCommandReceipt.Failed(ex);
                }
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
            return DatabaseCommandReceipt.Failed(ex);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>Performs work.</summary>
    /// <param name="doWork">The anonymous function to execute.</param>
    public TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Execute)}", this._enableLogging);

        TResult result = default;

        try
        {
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);

                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    var workResult = doWork(connection, transaction);
                    transaction.Commit();
                    return workResult;
                }
                catch (Exception ex)
                {
                    DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
                    this.SafeRollback(transaction);
                }
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return result;
    }

    /// <summary>Executes a query.</summary>
    /// <typeparam name="TResult">The type of data to return.</typeparam>
    /// <param name="query">The query to execute.</param>
    public TResult Query<TResult>(IDatabaseQuery<TResult> query)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Query)}", this._enableLogging);

        try
        {
            using var connection = new SqliteConnection(this.ConnectionString);
            connection.OpenConnection();

            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);
            return query.Execute(connection, transaction);
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// On failure this returns null, not an empty sequence, so callers that enumerate the result
    /// must check for null first.
    /// </summary>
    public IEnumerable<TResult> Query<TResult>(CommandDefinition commandDefinition)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Query)}", this._enableLogging);

        try
        {
            try
            {
                using (var connection = new SqliteConnection(this.ConnectionString))
                {
                    connection.OpenConnection();

                    using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);

                    return connection.Query<TResult>(commandDefinition);
                }
            }
            catch (Exception ex)
            {
                DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// Unlike the string overload of ExecuteScalar, this one opens the connection with foreign keys
    /// enabled. It returns default on failure.
    /// </summary>
    public TResult ExecuteScalar<TResult>(CommandDefinition commandDefinition)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(this.ExecuteScalar)}", this._enableLogging);

        try
        {
            try
            {
                using (var connection = new SqliteConnection(this.ConnectionString))
                {
                    connection.OpenConnection(enableForeignKeys: true);

                    using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, deferred: true);

                    return connection.ExecuteScalar<TResult>(commandDefinition);
                }
            }
            catch (Exception ex)
            {
                DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// The cache and table key is the query type's full name, namespace included, for example
    /// "Ns.PageCountQuery".
    /// </summary>
    public TResult Query<TResult>(ISavedDatabaseQuery<TResult> query)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(Query)}", this._enableLogging);

        try
        {
            var queryName = query.GetType().FullName;

            return this.FetchSavedQuery(queryName, query);
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// Tries the cache first (memory, then the SavedQuery table). On a miss it runs the query under
    /// ConnectionLocker, serialises the result and inserts it as a new row under a second, separate
    /// lock scope. A cached value equal to default, such as null or 0, counts as a miss, so such
    /// results are recomputed on every call.
    /// </summary>
    protected TResult FetchSavedQuery<TResult>(string queryName, IDatabaseQuery<TResult> query)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(this.FetchSavedQuery)}", this._enableLogging);

        TResult resultObj = default;

        try
        {
            var cachedData = this.FetchDataAsync<TResult>(queryName);

            if (!EqualityComparer<TResult>.Default.Equals(cachedData, default))
            {
                return cachedData;
            }

            // This transaction is only read through and is never committed; disposing it ends it.
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);

                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                resultObj = query.Execute(connection, transaction);
            }

            // Serialising between the two lock scopes keeps the lock free while the JSON is built.
            // Another writer can therefore run between the query and the save.
            var serializedData = JsonHelper.Serialize(resultObj);

            // Write inside the standard session lock to prevent SQLITE_BUSY from concurrent writers.
            using (this.ConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(this.ConnectionString))
            {
                connection.OpenConnection(enableForeignKeys: false);

                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                this.SaveQueryData(connection, transaction, serializedData, queryName);
                transaction.Commit();
            }
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return resultObj;
    }

    /// <summary>
    /// Creates an empty file only when none exists; Dispose releases the handle immediately. The
    /// permission mode is applied on every call, to existing files too, and the path is returned
    /// either way.
    /// </summary>
    internal static string CreateDatabase(string dataDirectoryPath, Serilog.ILogger logger)
    {
        var databasePath = Path.Combine(dataDirectoryPath, "data.sb");

        if (!File.Exists(databasePath))
        {
            File.Create(databasePath).Dispose();
        }

        FilePermissions.Set(databasePath, FilePermissionMode.Default0777);

        return databasePath;
    }

    /// <summary>
    /// After this swap, the next lookup of every name goes back to the SavedQuery table.
    /// </summary>
    public void DeleteSavedQueryCache()
    {
        this._cache     = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs synchronously and returns T directly. A name found in memory skips the database
    /// entirely. A name not found is read from the latest SavedQuery row without ConnectionLocker
    /// and stored as that row's JSON, or as an empty string when there is no row. The JSON is then
    /// deserialised with options that match the property casing JsonHelper detects. Any failure,
    /// including bad JSON, is logged and yields default.
    /// </summary>
    protected T FetchDataAsync<T>(string queryName)
    {
        var eventLogger = new TimedEventLogger(this.Logger, $"{nameof(DatabaseSession)}.{nameof(this.FetchDataAsync)}", this._enableLogging);

        try
        {
            string rawCachedData;
            bool isCached;
            // The lock covers only the dictionary lookup, never the database read, so slow I/O
            // does not block other cache readers.
            using (this._cacheLocker.EnterScope())
            {
                isCached = this._cache.TryGetValue(queryName, out rawCachedData);
            }

            if (!isCached)
            {
                using var connection = new SqliteConnection(this.ConnectionString);
                connection.OpenConnection(enableForeignKeys: true);

                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                // The read goes through FetchLatestSavedQueryData, which normalises the name
                // before querying, so the dictionary key and the table key can differ in form.
                rawCachedData = DatabaseSession.FetchLatestSavedQueryData(queryName, connection, transaction)?.SerializedData ?? string.Empty;
                // If another caller inserted the same key after TryGetValue, its entry is kept.
                using (this._cacheLocker.EnterScope())
                {
                    this._cache.TryAdd(queryName, rawCachedData);
                }
            }

            // An empty string is the cached marker for "no saved row", so it returns default
            // without attempting to parse.
            if (rawCachedData.IsNullOrEmpty())
            {
                return default;
            }

            var memoryCachedData = rawCachedData.AsMemory();

            // For example, JSON that GetJsonDocumentPropertyCasing reports as SnakeCase uses the
            // snake-case options. Any result other than PascalCase or SnakeCase falls through to
            // the camel-case options.
            return JsonHelper.GetJsonDocumentPropertyCasing(memoryCachedData) switch
            {
                JsonPropertyCasing.PascalCase => JsonHelper.Deserialize<T>(memoryCachedData, DefaultJsonSerializerOptions.PascalJsonSerializerOptions),
                JsonPropertyCasing.SnakeCase => JsonHelper.Deserialize<T>(memoryCachedData, DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions),
                _ => JsonHelper.Deserialize<T>(memoryCachedData, DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions)
            };
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);

            return default;
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>
    /// SaveQueryData appends a row on every save, so ORDER BY Id DESC LIMIT 1 picks the newest one.
    /// NOCASE folds ASCII letter case, so a name stored with its first letter lowered still
    /// matches. Returns null when no row exists.
    /// </summary>
    internal static SavedQuery FetchLatestSavedQueryData(string queryName, IDbConnection connection, IDbTransaction transaction)
    {
        var key = SavedQueryNaming.NormaliseKey(queryName);

        return connection.Query<SavedQuery>(
                "SELECT Id, QueryName, SerializedData FROM SavedQuery WHERE QueryName = @QueryName COLLATE NOCASE ORDER BY Id DESC LIMIT 1",
                new { QueryName = key },
                transaction,
                buffered: true)
            .FirstOrDefault();
    }

    /// <summary>
    /// For example, "A.B.MyQuery" has its last dot at index 3, so the result is "MyQuery". A name
    /// with no dot gives -1 + 1 = 0 and comes back whole.
    /// </summary>
    internal static string GetQueryNameWithoutNameSpace(string queryName) => queryName[(queryName.LastIndexOf('.') + 1)..];

    /// <summary>
    /// Reads straight from the table, bypassing _cache, and returns the raw JSON string typed as
    /// object. Null means no row, empty data or a logged failure.
    /// </summary>
    public object FetchSaveQueryJsonData(string queryName)
    {
        var eventLogger = new TimedEventLogger(this.Logger, "DatabaseSession", this._enableLogging);

        try
        {
            using var connection = new SqliteConnection(this.ConnectionString);
            connection.OpenConnection(enableForeignKeys: true);

            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            var savedData = DatabaseSession.FetchLatestSavedQueryData(queryName, connection, transaction);

            if (savedData is null || savedData.SerializedData.IsNullOrEmpty())
            {
                return null;
            }

            return savedData.SerializedData;
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }

        return null;
    }

    /// <summary>
    /// The caller owns the connection and transaction and must commit. Every call adds a new row
    /// and never deletes older rows for the same name.
    /// </summary>
    public void SaveQueryData(IDbConnection connection, IDbTransaction transaction, string serializedData, string queryName)
    {
        // "null" is what serialising a null result produces, so neither a missing nor a null
        // result is ever stored.
        if (string.IsNullOrEmpty(serializedData) || string.Equals(serializedData, "null", StringComparison.Ordinal))
        {
            return;
        }

        var eventLogger = new TimedEventLogger(this.Logger, "DatabaseSession", this._enableLogging);
        try
        {
            // Lower-cases only the first character, so "Dalrotix.Q" becomes "dalrotix.Q". An empty
            // name throws here, and the exception is caught and logged below.
            queryName = $"{char.ToLower(queryName[0])}{queryName.AsSpan(1)}";
            connection.Execute(
                "INSERT INTO SavedQuery (QueryName, SerializedData) VALUES (@QueryName, @SerializedData)",
                new { QueryName = queryName, SerializedData = serializedData },
                transaction);

            return;
        }
        catch (Exception ex)
        {
            DatabaseSession.LogDatabaseException(ex, this.ConnectionString, this.Logger);
        }
        finally
        {
            eventLogger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Called after a failed doWork or commit. It keeps any rollback error from replacing the
    /// exception that is about to be logged.
    /// </summary>
    private void SafeRollback(IDbTransaction transaction)
    {
        try
        {
            transaction.Rollback();
        }
        catch (Exception rollbackEx)
        {
            // Rollback can fail benignly if the transaction is already completed/aborted or the connection
            // was already closed. Suppress at Debug so it does not mask the original exception.
            this.Logger.Debug(rollbackEx, "Rollback failed (transaction likely already completed or connection closed); suppressing to preserve original error");
        }
    }

    /// <summary>
    /// Classifies a failure and logs it at most once per kind. The checks run in this order:
    /// disposed objects are dropped, then timeouts, then non-Sqlite exceptions, then message-less
    /// Sqlite exceptions, then message text. The database label comes from the connection string;
    /// for example, "Data Source=app.db;Pooling=False" becomes "app.db". Both replacements are
    /// case-sensitive, so "pooling=false" would remain in the label.
    /// </summary>
    public static void LogDatabaseException(Exception exception, string connectionString, Serilog.ILogger logger)
    {
        var connectionStringParsed = "Unknown";
        if (!string.IsNullOrEmpty(connectionString))
        {
            connectionStringParsed = connectionString.Replace(";Pooling=False", string.Empty);
            connectionStringParsed = connectionStringParsed.Replace("Data Source=", string.Empty);
        }

        // Returns before any logging, so disposed-object failures are never recorded at all.
        if (exception is ObjectDisposedException)
        {
            return;
        }

        // Timeouts and other non-Sqlite errors are rate-limited through UnclassifiedFailures
        // rather than the DatabaseLocked set.
        if (exception is TimeoutException)
        {
            if (DatabaseSession.UnclassifiedFailures.ShouldLog(logger, DatabaseSession.TimeoutTemplate, exception, connectionStringParsed))
            {
                logger.LogWithStackTrace(Serilog.Events.LogEventLevel.Error, exception, DatabaseSession.TimeoutTemplate, connectionStringParsed);
            }

            return;
        }

        // unknown error
        if (exception is not SqliteException ex)
        {
            if (DatabaseSession.UnclassifiedFailures.ShouldLog(logger, DatabaseSession.UnclassifiedFailureTemplate, exception, connectionStringParsed))
            {
                logger.LogWithStackTrace(Serilog.Events.LogEventLevel.Error, exception, DatabaseSession.UnclassifiedFailureTemplate, connectionStringParsed);
            }

            return;
        }

        var message = ex.Message;
        if (string.IsNullOrEmpty(message))
        {
            if (DatabaseSession.UnclassifiedFailures.ShouldLog(logger, DatabaseSession.MessageMissingTemplate, ex, connectionStringParsed))
            {
                logger.LogWithStackTrace(Serilog.Events.LogEventLevel.Error, ex, DatabaseSession.MessageMissingTemplate, connectionStringParsed);
            }

            return;
        }

        // "database is locked" is tested first, then "malformed". The remaining matches ("full
        // database", "disk is full", "not a database") all share the "Disk space full" template.
        if (message.IndexOf("full database", StringComparison.OrdinalIgnoreCase) > -1
            || message.IndexOf("disk is full", StringComparison.OrdinalIgnoreCase) > -1
            || message.IndexOf("not a database", StringComparison.OrdinalIgnoreCase) > -1
            || message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) > -1
            || message.IndexOf("disk image is malformed", StringComparison.OrdinalIgnoreCase) > -1)
        {
            if (message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) > -1)
            {
                // The key here is the bare database name with no error code, so only the first
                // locked event per database is ever logged, at Fatal.
                lock (DatabaseSession.DatabaseLocked)
                {
                    if (!DatabaseSession.DatabaseLocked.Add(connectionStringParsed))
                    {
                        return;
                    }

                    logger?.LogWithStackTrace(Serilog.Events.LogEventLevel.Fatal, ex, "Database is locked: {database}", connectionStringParsed);
                }
            }
            else if (message.IndexOf("malformed", StringComparison.OrdinalIgnoreCase) > -1)
            {
                if (DatabaseSession.ShouldLogOnce(connectionStringParsed, ex.SqliteErrorCode))
                {
                    logger?.LogWithStackTrace(Serilog.Events.LogEventLevel.Fatal, ex, "Database is malformed: {database}", connectionStringParsed);
                }
            }
            else
            {
                if (DatabaseSession.ShouldLogOnce(connectionStringParsed, ex.SqliteErrorCode))
                {
                    logger?.LogWithStackTrace(Serilog.Events.LogEventLevel.Fatal, ex, "Disk space full {database}", connectionStringParsed);
                }
            }

            return;
        }
        else if (message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) > -1
                 || message.IndexOf("no such column", StringComparison.OrdinalIgnoreCase) > -1)
        {
            // this sometimes happens if for some reason migrations fail
            if (DatabaseSession.ShouldLogOnce(connectionStringParsed, ex.SqliteErrorCode))
            {
                logger?.LogWithStackTrace(Serilog.Events.LogEventLevel.Warning, ex, "SqliteException: {database}", connectionStringParsed);
            }

            return;
        }

        // Log every other Sqlite exception once per error code per database.
        if (DatabaseSession.ShouldLogOnce(connectionStringParsed, ex.SqliteErrorCode))
        {
            logger?.LogWithStackTrace(Serilog.Events.LogEventLevel.Fatal, ex, "SqliteException: {database}", connectionStringParsed);
        }
    }

    /// <summary>
    ///     Returns true only for the first call for a given database and error code; subsequent calls for the same combination
    ///     return false, suppressing repeated log spam while preserving at least one occurrence per failure mode.
    /// </summary>
    internal static bool ShouldLogOnce(string database, int errorCode)
    {
        lock (DatabaseSession.DatabaseLocked)
        {
            return DatabaseSession.DatabaseLocked.Add($"{database}::{errorCode}");
        }
    }
}
