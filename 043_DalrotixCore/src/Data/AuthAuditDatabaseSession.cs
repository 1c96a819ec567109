/*
 * Keeps a Sqlite audit database file in a data directory and runs caller-supplied delegates
 * against it. The constructor creates the file when it is missing, builds a read-write connection
 * string and opens one writer connection that is held until Dispose. Each write runs on that
 * connection under a lock, inside a transaction that commits or rolls back. Each Query opens its
 * own short-lived connection instead. Failures on either path are logged through
 * MainDatabaseSession and returned as a default result rather than thrown.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using Dalrotix.Common.IO;
using Dalrotix.Core.IO;
using Dalrotix.Core.Logging;
using Dalrotix.Data.Sqlite;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;

namespace Dalrotix.Core.Data;

/// <summary>
/// Auth-audit Sqlite session backed by <c>Dalrotix.Audit.sb</c> in the data directory.
/// Writes are serialized through a single writer connection and run in a transaction,
/// as in <see cref="MainDatabaseSession"/>.
/// </summary>
public sealed class AuthAuditDatabaseSession : IAuthAuditDatabaseSession, IDisposable
{
    public const string AuditDatabaseFileName = "Dalrotix.Audit.sb";

    /// <summary>
    /// Held for every use of the shared writer connection, including Dispose, so only one write
    /// transaction runs on it at a time and the connection is not closed in the middle of a write.
    /// </summary>
    private readonly Lock _writeLock = new();
    private readonly ILogger _logger;
    private readonly SqliteConnection _writerConnection;
    /// <summary>
    /// Makes Migrate run the migrator at most once for this instance.
    /// </summary>
    private bool _isMigrated;

    public AuthAuditDatabaseSession(ILogger logger, string dataDirectoryPath, IConnectionStringBuilder connectionStringBuilder)
    {
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger)))
            .ForContext("SourceContext", nameof(AuthAuditDatabaseSession));

        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectoryPath);
        ArgumentNullException.ThrowIfNull(connectionStringBuilder);

        var databasePath = Path.Combine(dataDirectoryPath, AuditDatabaseFileName);
        // The file is created before the connection string is built and the writer connection is
        // opened against it.
        EnsureDatabaseFileExists(databasePath);

        ConnectionString = connectionStringBuilder.ReadWriteConnectionString(databasePath);
        _writerConnection = new SqliteConnection(ConnectionString);
        _writerConnection.OpenConnection(false);
    }

    public string ConnectionString { get; }

    /// <summary>
    /// Leaves an existing file and its permissions as they are. Otherwise it creates any missing
    /// parent directory and an empty file, which Sqlite accepts as an empty database, then grants
    /// owner and group read and write.
    /// </summary>
    private static void EnsureDatabaseFileExists(string filePath)
    {
        if (File.Exists(filePath))
        {
            return;
        }

        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(directory) == false)
        {
            Directory.CreateDirectory(directory);
        }

        // Disposing the stream at once releases the file handle before Sqlite opens the file.
        using (File.Create(filePath))
        {
        }

        FilePermissions.Set(filePath,
            FilePermissionMode.OwnerRead | FilePermissionMode.OwnerWrite |
            FilePermissionMode.GroupRead | FilePermissionMode.GroupWrite);
    }

    public void Migrate()
    {
        if (_isMigrated)
        {
            return;
        }

        _isMigrated = true;
        DatabaseMigrator.Up(_logger, ConnectionString, new List<string> { "Audit" }, typeof(AuthAuditDatabaseSession).Assembly);
    }

    public void Execute(Action<IDbConnection, IDbTransaction> doWork)
    {
        ArgumentNullException.ThrowIfNull(doWork);

        using (_writeLock.EnterScope())
        {
            using var tran = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // An exception from the delegate or from Commit rolls the transaction back and is
                // logged, not rethrown, so a caller of this overload cannot tell that the work
                // failed.
                doWork(_writerConnection, tran);
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                MainDatabaseSession.LogDatabaseException(ex, ConnectionString, _logger);
            }
        }
    }

    public TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
    {
        ArgumentNullException.ThrowIfNull(doWork);

        using (_writeLock.EnterScope())
        {
            using var tran = _writerConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var result = doWork(_writerConnection, tran);
                tran.Commit();
                return result;
            }
            catch (Exception ex)
            {
                tran.Rollback();
                MainDatabaseSession.LogDatabaseException(ex, ConnectionString, _logger);
                // On failure the caller gets default(TResult), for example 0 for an int count or
                // null for a list, the same value a delegate could have returned.
                return default;
            }
        }
    }

    public TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork)
    {
        ArgumentNullException.ThrowIfNull(doWork);

        // Each query opens its own connection and does not take the write lock, so reads can run
        // while a write holds the writer connection.
        using var connection = new SqliteConnection(ConnectionString);
        connection.OpenConnection(true);

        // The second argument requests a deferred transaction; it is never committed and is rolled
        // back on dispose, so nothing the delegate changes is kept.
        using var tran = connection.BeginTransaction(IsolationLevel.ReadCommitted, true);
        try
        {
            return doWork(connection, tran);
        }
        catch (Exception ex)
        {
            MainDatabaseSession.LogDatabaseException(ex, ConnectionString, _logger);
            return default;
        }
    }

    public void Dispose()
    {
        using (_writeLock.EnterScope())
        {
            _writerConnection.Close();
            _writerConnection.Dispose();
        }
    }
}

/// <summary>
/// Static factory for <see cref="AuthAuditDatabaseSession"/> instances,
/// resolving services from the static <see cref="StaticServiceProvider"/>.
/// </summary>
public static class AuthAuditDatabaseSessionFactory
{
    /// <summary>
    /// Creates a new session using the data directory and <see cref="IConnectionStringBuilder"/>
    /// registered in <see cref="StaticServiceProvider"/>.
    /// </summary>
    public static AuthAuditDatabaseSession CreateSession()
    {
        // Each call resolves the services again and returns a new session with its own open writer
        // connection, which the caller must dispose; GetRequiredService throws when a service is
        // not registered.
        var provider = StaticServiceProvider.ServiceCollection.Provider;
        var dataDirectories = provider.GetRequiredService<IDataDirectories>();

        return new AuthAuditDatabaseSession(
            LoggerInstance.Logger,
            dataDirectories.DataDirectory,
            provider.GetRequiredService<IConnectionStringBuilder>());
    }
}
