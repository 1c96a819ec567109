/*
 * Wraps one SQLite audit database behind a session: a single writer connection, opened in the
 * constructor and guarded by a lock, carries the writes, while each read opens, uses and disposes
 * its own connection built from the same connection string. Write helpers run caller work inside a
 * ReadCommitted transaction and then commit or roll back, and read helpers run inside a deferred
 * transaction that is never committed. Most public methods log exceptions through
 * LogDatabaseException and swallow them, returning default, null or a failed receipt, so callers
 * must check results rather than catch. Saved query results are appended as JSON rows to
 * SavedQuery and cached per name in memory. Migrate runs the module migrations and then the table
 * update unless the migration cache reports this session as done.
 */
using System.Collections.Concurrent;
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Data.Sqlite;
using Dalrotix.Json;

namespace Dalrotix.Core.Data;

public class ProcessDatabaseSession : IProcessDatabaseSession
{
    /// <summary>
    /// Sole entry is the WebsiteAuditor tool name, passed as the module list to DatabaseMigrator.Up
    /// in Migrate.
    /// </summary>
    static readonly List<string> _moduleList = [ToolType.WebsiteAuditor.ToString()];
    /// <summary>
    /// Taken around each statement this class runs on _writerConnection: the write helpers, the
    /// string-based scalar helper, saved-query storage, checkpoints and backups.
    /// </summary>
    readonly Lock _writeConnectionLocker = new();
    readonly Lock _readerConnectionLocker = new();
    /// <summary>
    /// Opened once in the constructor and held open until Dispose; code in this class touches it
    /// only while holding _writeConnectionLocker.
    /// </summary>
    readonly SqliteConnection _writerConnection;
    /// <summary>
    /// Handed to each TimedEventLogger; the two checkpoint methods pass false instead.
    /// </summary>
    readonly bool _enableLogging = true;
    /// <summary>
    /// Set by Dispose and checked by ThrowIfDisposed; read paths that open their own connection do
    /// not consult it.
    /// </summary>
    bool _disposed;

    /// <summary>
    /// Keys are query names compared ordinally; values are JSON text, or an empty string for a name
    /// with no stored row, which is cached as well. Not readonly because DeleteSavedQueryCache
    /// swaps in a new dictionary.
    /// </summary>
    ConcurrentDictionary<string, string> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Read-write connection string shared by the writer, every reader connection and the backup
    /// source connection.
    /// </summary>
    public string ConnectionString { get; set; }
    public string DataSource => _writerConnection.DataSource;

    public ILogger Logger { get; }

    public Lock ReadConnectionLocker => _readerConnectionLocker;

    public Lock WriteConnectionLocker => _writeConnectionLocker;

    public ProcessDatabaseSession(IDatabasePath databasePath, ILogger logger)
    {
        // A null or empty path is rejected before any connection is built.
        if (string.IsNullOrEmpty(databasePath.DatabasePath)) throw new ArgumentNullException(nameof(databasePath));

        Logger = logger.ForContext(GetType());

        var connectionStringBuilder = StaticServiceProvider.Common.ConnectionStringBuilder;

        // The writer and every later reader connection are built from this one string.
        ConnectionString = SqliteDatabaseHelper.ReadWriteConnectionString(connectionStringBuilder, databasePath.DatabasePath);
        _writerConnection = new(ConnectionString);
        _writerConnection.OpenConnection(false);
    }

    public ProcessDatabaseSession(string databasePath, ILogger logger)
    {
        if (string.IsNullOrEmpty(databasePath)) throw new ArgumentNullException(nameof(databasePath));

        Logger = logger.ForContext(GetType());

        var connectionStringBuilder = StaticServiceProvider.Common.ConnectionStringBuilder;

        ConnectionString = SqliteDatabaseHelper.ReadWriteConnectionString(connectionStringBuilder, databasePath);
        SqliteDatabaseHelper.ReadOnlyConnectionString(connectionStringBuilder, databasePath);
        _writerConnection = new(ConnectionString);
        _writerConnection.OpenConnection(false);
    }

    /// <summary>
    /// Refuses a crawl that is in the middle of cloud archiving, only warns for one that is
    /// archived and online-only, and otherwise returns the session held by
    /// ProcessDatabaseSessionCache.
    /// </summary>
    public static ProcessDatabaseSession CreateOrGet(WebsiteAuditCrawl websiteAuditCrawl, ILogger logger)
    {
        if (websiteAuditCrawl.CloudArchiveState is CloudArchiveState.Archiving)
        {
            throw new InvalidOperationException($"Cannot write to audit during archiving. CrawlId={websiteAuditCrawl.Id}");
        }
        if (!string.IsNullOrEmpty(websiteAuditCrawl.DatabasePath) && websiteAuditCrawl.ArchiveState == AwsArchiveState.ArchivedAndOnlineOnly)
        {
            logger.Warning("Website audit is archived {FilePath}", websiteAuditCrawl.DatabasePath);
        }
        return ProcessDatabaseSessionCache.Acquire(websiteAuditCrawl, logger);
    }

    public void Dispose()
    {
        // A second call returns at once; failures from Close or Dispose are swallowed so disposal
        // does not throw from here.
        if (_disposed) return;
        _disposed = true;

        try
        {
            _writerConnection?.Close();
            _writerConnection?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every caller invokes this inside its own try block, so the ObjectDisposedException is caught
    /// and logged there and the caller returns its failure value instead of throwing.
    /// </summary>
    void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ProcessDatabaseSession), "The database session has been disposed and can no longer be used.");
        }
    }

    /// <summary>
    /// Runs the callback on the writer connection under the write lock without opening a
    /// transaction, so statements SQLite refuses inside a transaction, such as ATTACH, can run;
    /// failures are logged and swallowed.
    /// </summary>
    public void ExecuteWithAttach(Action<IDbConnection> doWork)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecuteWithAttach", _enableLogging);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            {
                doWork(_writerConnection);
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Gives the callback a fresh reader connection with no transaction; the connection is disposed
    /// when the callback returns, so the callback must not keep it.
    /// </summary>
    public void QueryWithAttach(Action<IDbConnection> doWork)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.QueryWithAttach", _enableLogging);

        try
        {
            using var readerConnection = CreateAndOpenReaderConnection();
            doWork(readerConnection);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// The inner catch logs work failures and rolls back; the outer catch logs failures from the
    /// disposed check, the lock or BeginTransaction. Neither rethrows, so a caller cannot tell
    /// success from failure.
    /// </summary>
    public void Execute(Action<IDbConnection, IDbTransaction> doWork)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Execute", _enableLogging);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    doWork(_writerConnection, transaction);
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    transaction.Rollback();
                    LogDatabaseException(exception);
                }
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Runs one statement in its own committed transaction. A failing statement is rolled back, but
    /// it is logged only when the text does not start with ALTER; the ordinal check means "alter
    /// table" or " ALTER" is still logged.
    /// </summary>
    public void Execute(string sql, object param = null)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Execute", _enableLogging);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    _writerConnection.Execute(sql, param, transaction);
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    if (!sql.StartsWith("ALTER", StringComparison.Ordinal))
                    {
                        LogDatabaseException(exception);
                    }
                    transaction.Rollback();
                }
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Runs synchronously on the calling thread while holding the write lock and returns an already
    /// completed task, so awaiting it adds no concurrency.
    /// </summary>
    public Task ExecuteAsync(Action<IDbConnection, IDbTransaction> doWork)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecuteAsync", _enableLogging);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    doWork(_writerConnection, transaction);
                    transaction.Commit();
                }
                catch (Exception exception)
                {
                    LogDatabaseException(exception);
                    transaction.Rollback();
                }
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the callback's result only after a successful commit. On any failure it logs, rolls
    /// back and returns default(TResult), so 0, false or null may mean a real result or an error.
    /// </summary>
    public TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Execute", _enableLogging);

        var result = default(TResult);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    var workResult = doWork(_writerConnection, transaction);
                    transaction.Commit();
                    return workResult;
                }
                catch (Exception exception)
                {
                    LogDatabaseException(exception);
                    transaction.Rollback();
                }
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return result;
    }

    /// <summary>
    /// Runs under the write lock inside a deferred transaction (the true argument) that is never
    /// committed; failures are logged and return default(TResult).
    /// </summary>
    public TResult ExecuteScalar<TResult>(string sql, object param = null)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecuteScalar", _enableLogging);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted, true))
            {
                return _writerConnection.ExecuteScalar<TResult>(sql, param, transaction);
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// Hands the whole session to the command, which picks its own helpers; there is no catch here,
    /// so exceptions reach the caller and only timing is logged.
    /// </summary>
    public void ExecuteCommand(IDatabaseProcessCommand command)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecuteCommand", _enableLogging);

        try
        {
            command.Execute(this);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    public void ExecuteCommand(IDatabaseCommand command)
    {
        RunCommand(command, "ProcessDatabaseSession.ExecuteCommand");
    }

    /// <summary>
    /// Unlike ExecuteCommand(IDatabaseCommand), a null command throws ArgumentNullException at once
    /// instead of turning into a logged failure.
    /// </summary>
    public DatabaseCommandReceipt TryExecuteCommand(IDatabaseCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return RunCommand(command, "ProcessDatabaseSession.TryExecuteCommand");
    }

    /// <summary>
    /// Shared body of both IDatabaseCommand entry points: commits and returns Success, or logs,
    /// rolls back and returns Failed carrying the exception that was caught.
    /// </summary>
    DatabaseCommandReceipt RunCommand(IDatabaseCommand command, string operationName)
    {
        var logger = new TimedEventLogger(Logger, operationName, _enableLogging);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    command.Execute(_writerConnection, transaction);
                    transaction.Commit();
                    return DatabaseCommandReceipt.Success;
                }
                catch (Exception exception)
                {
                    LogDatabaseException(exception);
                    // A rollback failure is logged on its own, so the receipt still carries the
                    // command's exception and not the rollback's.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception rollbackException)
                    {
                        LogDatabaseException(rollbackException);
                    }

                    return DatabaseCommandReceipt.Failed(exception);
                }
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
            return DatabaseCommandReceipt.Failed(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Opens its own connection and a deferred transaction that is never committed, so reads do not
    /// take _writeConnectionLocker and all statements in the callback share one transaction.
    /// </summary>
    public void Query(Action<IDbConnection, IDbTransaction> doWork)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Query", _enableLogging);

        try
        {
            using var readerConnection = CreateAndOpenReaderConnection();
            using SqliteTransaction transaction = readerConnection.BeginTransaction(IsolationLevel.ReadCommitted, true);
            doWork(readerConnection, transaction);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Failures are logged and return default(TResult), which looks the same as a real default
    /// result.
    /// </summary>
    public TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Query", _enableLogging);

        TResult result = default;

        try
        {
            using var readerConnection = CreateAndOpenReaderConnection();
            using SqliteTransaction transaction = readerConnection.BeginTransaction(IsolationLevel.ReadCommitted, true);
            return doWork(readerConnection, transaction);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return result;
    }

    /// <summary>
    /// Same reader-connection pattern, with the query object doing the work; default on failure.
    /// </summary>
    public TResult Query<TResult>(IDatabaseQuery<TResult> query)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Query", _enableLogging);

        try
        {
            using var readerConnection = CreateAndOpenReaderConnection();
            using SqliteTransaction transaction = readerConnection.BeginTransaction(IsolationLevel.ReadCommitted, true);
            return query.Execute(readerConnection, transaction);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// Like QueryWithAttach(Action) but returns the query's result; no transaction is opened and a
    /// failure yields default.
    /// </summary>
    public TResult QueryWithAttach<TResult>(IDatabaseQueryWithAttach<TResult> query)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.QueryWithAttach", _enableLogging);

        try
        {
            using var readerConnection = CreateAndOpenReaderConnection();
            return query.Execute(readerConnection);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// Returns what Dapper's Query yields for the definition; the connection and transaction are
    /// disposed on return, and a failure returns null rather than an empty sequence.
    /// </summary>
    public IEnumerable<TResult> Query<TResult>(CommandDefinition commandDefinition)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Query", _enableLogging);

        try
        {
            using var readerConnection = CreateAndOpenReaderConnection();
            using var transaction = readerConnection.BeginTransaction(IsolationLevel.ReadCommitted, true);
            return readerConnection.Query<TResult>(commandDefinition);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
        return null;
    }

    /// <summary>
    /// Runs on a reader connection, so unlike ExecuteScalar(string, object) it does not take the
    /// write lock.
    /// </summary>
    public TResult ExecuteScalar<TResult>(CommandDefinition commandDefinition)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecuteScalar", _enableLogging);

        try
        {
            using var readerConnection = CreateAndOpenReaderConnection();
            using var transaction = readerConnection.BeginTransaction(IsolationLevel.ReadCommitted, true);
            return readerConnection.ExecuteScalar<TResult>(commandDefinition);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
        return default;
    }

    /// <summary>
    /// The key comes from the query's runtime type through SavedQueryNaming.KeyFor, so every
    /// instance of one query type shares one stored result whatever its own state.
    /// </summary>
    public TResult Query<TResult>(ISavedDatabaseQuery<TResult> query)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.Query", _enableLogging);

        try
        {
            var queryName = SavedQueryNaming.KeyFor(query.GetType());

            return FetchSavedQuery(queryName, query);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// Cache first, then compute: returns a non-default cached value, otherwise runs the query on
    /// the writer connection and appends its serialized result to SavedQuery. The write lock is
    /// released between running and saving, and the new value goes to the table but not into
    /// _cache.
    /// </summary>
    TResult FetchSavedQuery<TResult>(string queryName, IDatabaseQuery<TResult> query)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.FetchSavedQuery", _enableLogging);

        TResult result = default;

        try
        {
            // Only a non-default cached value short-circuits; a default struct result such as 0 or
            // false is indistinguishable from a miss and forces the query to run again.
            TResult cacheResult =  FetchDataAsync<TResult>(queryName);
            if (!EqualityComparer<TResult>.Default.Equals(cacheResult, default))
                return cacheResult;

            // The disposed check comes after the cache lookup, so a cache hit still returns a
            // value after Dispose.
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                // This transaction is disposed without Commit, so nothing the query writes is
                // kept.
                result = query.Execute(_writerConnection, transaction);
            }

            // SaveQueryData skips an empty result and the literal text null.
            var saveData = result.Serialize();
            using (_writeConnectionLocker.EnterScope())
            using (SqliteTransaction transaction = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                SaveQueryData(_writerConnection, transaction, saveData, queryName);
                transaction.Commit();
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return result;
    }

    /// <summary>
    /// SQLite's TRUNCATE mode checkpoints the whole write-ahead log and then truncates the WAL file
    /// to zero bytes; the write lock keeps this session's writes from interleaving.
    /// </summary>
    public void ExecuteTruncateWalCheckPoint()
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecuteTruncateWalCheckPoint", false);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
                _writerConnection.Execute("PRAGMA wal_checkpoint(TRUNCATE)");
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// PASSIVE mode copies as many WAL frames as it can without waiting on readers or writers, so
    /// part of the log may stay unchecked; timing logs are off for both checkpoint methods.
    /// </summary>
    public void ExecutePassiveWalCheckPoint()
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.ExecutePassiveWalCheckPoint", false);

        try
        {
            ThrowIfDisposed();

            using (_writeConnectionLocker.EnterScope())
                _writerConnection.Execute("PRAGMA wal_checkpoint(PASSIVE)");
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Copies the live database into destinationPath/fileName with SQLite's online backup while
    /// holding the write lock, so no write from this session lands mid-copy.
    /// </summary>
    public void BackupDatabase(string destinationPath, string fileName)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.BackupDatabase", _enableLogging);

        try
        {
            Logger.Information("Backing up database {FileName} into {Directory}", fileName, destinationPath);

            var dest = Path.Combine(destinationPath, fileName);

            using (_writeConnectionLocker.EnterScope())
            using (var connection = new SqliteConnection(ConnectionString))
            {
                connection.OpenConnection(false);

                // The destination file is created if missing; pooling is off so its handle is
                // released on close, and commands on it get a 360-second default timeout.
                var connectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = dest,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false,
                    Cache = SqliteCacheMode.Default,
                    DefaultTimeout = 360,
                    BrowsableConnectionString = true
                }.ConnectionString;

                using var backupConnection = new SqliteConnection(connectionString);
                backupConnection.OpenConnection(false);

                connection.BackupDatabase(backupConnection);

                backupConnection.Close();
                connection.Close();
            }
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Runs TableUpdater inside the transactional Execute&lt;TResult&gt;, which already logs and
    /// swallows its own failures, so this catch only sees what escapes that helper.
    /// </summary>
    public void MigrateDatabaseSchema()
    {
        try
        {
            Execute((connection, transaction) =>
            {
                TableUpdater.UpdateProjectDatabase(Logger, connection, transaction);
                return true;
            });
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Failed to update auditor tables for {DataSource}", _writerConnection.DataSource);
        }
    }

    /// <summary>
    /// Returns at once when ProcessDatabaseSessionMigrationCache reports this session as migrated;
    /// otherwise applies the assembly's migrations for _moduleList first and the table update
    /// second.
    /// </summary>
    public void Migrate()
    {
        if (ProcessDatabaseSessionMigrationCache.HasMigrated(this))
        {
            return;
        }

        DatabaseMigrator.Up(Logger, ConnectionString, _moduleList, typeof(ProcessDatabaseSession).Assembly);

        MigrateDatabaseSchema();
    }

    /// <summary>
    /// Keeps the newest row per QueryName, since SQLite applies HAVING Id = MAX(Id) within each
    /// group. Keys are case-insensitive, so names that differ only in case collapse to whichever
    /// row comes last; a failed read returns null.
    /// </summary>
    public Dictionary<string, object> FetchAllSaveQueryJsonData()
    {
        return this.Query((conn, tx) =>
        {
            var queries = conn.Query<SavedQuery>(
                "SELECT QueryName, SerializedData  " +
                "FROM SavedQuery GROUP BY QueryName HAVING Id = MAX(Id)",
                transaction: tx, buffered: true).AsList();

            var dict = new Dictionary<string, object>(queries.Count, StringComparer.OrdinalIgnoreCase);

            foreach (var q in queries)
            {
                // Rows with empty JSON are left out instead of being mapped to null.
                if (!string.IsNullOrEmpty(q.SerializedData))
                    dict[q.QueryName] = q.SerializedData.Deserialize<object>();
            }

            return dict;
        });
    }

    /// <summary>
    /// Delegates to SavedQueryCache, which decides where the entries come from.
    /// </summary>
    public Dictionary<string, object> GetAllSaveQueries()
    {
        return SavedQueryCache.FetchSavedQueries(this);
    }

    /// <summary>
    /// Swaps in a fresh dictionary instead of clearing, so cached misses stored as empty strings
    /// are dropped too and the next lookups go back to the database.
    /// </summary>
    public void DeleteSavedQueryCache()
    {
        _cache = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs synchronously despite its name. The first lookup of a name reads the latest stored row
    /// and caches its JSON, or an empty string when there is none, and later calls reuse that entry
    /// until DeleteSavedQueryCache.
    /// </summary>
    T FetchDataAsync<T>(string queryName)
    {
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.FetchDataAsync", _enableLogging);

        try
        {
            var json = _cache.GetOrAdd(queryName, key =>
            {
                using var connection = CreateAndOpenReaderConnection();
                using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, true);

                var query = DatabaseSession.FetchLatestSavedQueryData(key, connection, transaction);
                return query?.SerializedData ?? string.Empty;
            });

            if (json.IsNullOrEmpty())
                return default;

            // Serializer options follow the casing found in the JSON; anything other than Pascal
            // or snake case falls back to camelCase.
            return json.AsMemory().GetJsonDocumentPropertyCasing() switch
            {
                JsonPropertyCasing.PascalCase => json.Deserialize<T>(DefaultJsonSerializerOptions.PascalJsonSerializerOptions),
                JsonPropertyCasing.SnakeCase => json.Deserialize<T>(DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions),
                _ => json.Deserialize<T>(DefaultJsonSerializerOptions.CamelCaseJsonSerializerOptions),
            };
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return default;
    }

    /// <summary>
    /// Each reader gets a new connection from the same read-write string; the caller owns it and
    /// must dispose it.
    /// </summary>
    SqliteConnection CreateAndOpenReaderConnection()
    {
        SqliteConnection connection = new(ConnectionString);
        connection.OpenConnectionWithRetries(true);
        return connection;
    }

    /// <summary>
    /// Returns the latest stored JSON text for the name, bypassing _cache, or null when there is no
    /// row, the text is empty or the read fails.
    /// </summary>
    public object FetchSaveQueryJsonData(string queryName)
    {
        var logger = new TimedEventLogger(Logger, nameof(ProcessDatabaseSession), _enableLogging);

        try
        {
            using var connection = CreateAndOpenReaderConnection();
            using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted, true);

            SavedQuery query = DatabaseSession.FetchLatestSavedQueryData(queryName, connection, transaction);
            if (query != null && !query.SerializedData.IsNullOrEmpty())
                return query.SerializedData;
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }

        return null;
    }

    /// <summary>
    /// Appends a row on each call rather than updating, and readers take the one with the highest
    /// Id. Works on the caller's connection and transaction and takes no lock itself.
    /// </summary>
    public void SaveQueryData(IDbConnection connection, IDbTransaction transaction, string serializedData, string queryName)
    {
        // Empty output and the literal JSON null are never stored.
        if (string.IsNullOrEmpty(serializedData) || string.Equals(serializedData, "null", StringComparison.Ordinal))
        {
            return;
        }
        var logger = new TimedEventLogger(Logger, "ProcessDatabaseSession.SaveQueryData", _enableLogging);
        try
        {
            // The first character is lower-cased, so PageSummary is stored as pageSummary; an
            // empty name throws here and is only logged.
            queryName = $"{char.ToLower(queryName[0])}{queryName.AsSpan(1)}";
            connection.Execute(
                "INSERT INTO SavedQuery (QueryName, SerializedData) VALUES (@QueryName, @SerializedData)",
                new
                {
                    QueryName = queryName, SerializedData = serializedData
                }, transaction);
        }
        catch (Exception e)
        {
            LogDatabaseException(e);
        }
        finally
        {
            logger.LogTimeTaken();
        }
    }

    /// <summary>
    /// Central hook used by every catch in this class; it passes the connection string and this
    /// session's logger on to DatabaseSession.
    /// </summary>
    void LogDatabaseException(Exception exception)
    {
        DatabaseSession.LogDatabaseException(exception, ConnectionString, Logger);
    }
}
