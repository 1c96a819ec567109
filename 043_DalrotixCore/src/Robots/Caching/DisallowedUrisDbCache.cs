using System.Data;
using System.Threading;
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.Robots.Caching.Commands;
using Dalrotix.Core.Robots.Caching.Queries;
using Dalrotix.Core.Uris;
using Microsoft.Data.Sqlite;
using Dalrotix.Common.Data;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Cqrs.Queries;
using Dalrotix.Data.Sqlite;
using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using SqliteConnectionPool = Dalrotix.Data.Sqlite.SqliteConnectionPool;

namespace Dalrotix.Core.Robots.Caching;

public sealed class DisallowedUrisDbCache : IDisallowedUrisCache
{
    public static readonly string DatabaseName = "disallowed_uris.db";
    private readonly ILogger _logger;
    private readonly bool _logTimeTaken;
    private readonly SqliteConnectionPool _readerConnectionPool;
    /// <summary>
    /// Guards _writerConnection. Every write and the writer's disposal take this lock, because a
    /// single SQLite connection must not run two commands at once.
    /// </summary>
    private readonly Lock _databaseWriterLocker = new();
    private readonly SqliteConnection _writerConnection;
    private bool _isDisposed;
    
    public DisallowedUrisDbCache(ILogger logger, string dataDirectory, bool logTimeTaken)
    {
        _logger = logger;
        _logTimeTaken = logTimeTaken;
        string dataSource = SqliteDatabaseHelper.BuildDataSourcePath(dataDirectory, DatabaseName);
        SqliteDatabaseHelper.CreateDatabaseWithPragmas(dataSource, _logger, _logTimeTaken);
        
        var connectionStringBuilder = StaticServiceProvider.ServiceCollection.GetRequiredService<IConnectionStringBuilder>();
        
        // Reads and writes use separate connection strings. Lookups go through read-only
        // connections, so they cannot change the table.
        var connectionString = SqliteDatabaseHelper.ReadOnlyConnectionString(connectionStringBuilder, dataSource);
        _readerConnectionPool = new SqliteConnectionPool(connectionString, _logger, _logTimeTaken, 50);
        
        connectionString = SqliteDatabaseHelper.ReadWriteConnectionString(connectionStringBuilder, dataSource);
        _writerConnection = SqliteDatabaseHelper.OpenWriteConnection(connectionString, _logger, _logTimeTaken);
        
        // Runs last because it needs the writer connection opened on the line above.
        CreateTables();
    }
    
    /// <summary>
    /// Returns the matching rule with true when the lookup yields a non-null rule. A null result
    /// gives (false, null), so callers never get true with a null rule.
    /// </summary>
    public (bool IsDisallowed, string DisallowedRule) IsDisallowed(long uriHash)
    {
        string disallowedRule = _readerConnectionPool.ExecuteWithConnection(connection =>
            SqliteDatabaseHelper.RunQuery(connection, new GetDisallowedUriRuleQuery(new GetDisallowedUriRuleQuery.QueryParams
            {
                UriHash = uriHash
            }), _logger, _logTimeTaken), null);

        if (disallowedRule is not null)
        {
            return (true, disallowedRule);
        }
        
        return (false, null);
    }

    /// <summary>
    /// Returns only a flag, without carrying the rule text back.
    /// </summary>
    public bool IsDisallowedFast(long uriHash)
    {
        return _readerConnectionPool.ExecuteWithConnection(connection =>
            SqliteDatabaseHelper.RunQuery(connection, new IsDisallowedUriQuery(new IsDisallowedUriQuery.QueryParams
            {
                UriHash = uriHash
            }), _logger, _logTimeTaken), false);
    }

    /// <summary>
    /// The urlHash parameter is stored as the row's UriHash, which is the key the two lookups query
    /// by.
    /// </summary>
    public void AddDisallowed(long urlHash, string url, UriSource uriSource, string disallowRule)
    {
        using (_databaseWriterLocker.EnterScope())
        {
            SqliteDatabaseHelper.RunCommand(_writerConnection, new InsertDisallowedUriCommand(new InsertDisallowedUriCommand.CommandParams
            {
                UriHash = urlHash,
                Url = url,
                Rule = disallowRule,
                UriSource = uriSource
            }), _logger, _logTimeTaken);
        }
    }

    private void CreateTables()
    {
        using (_databaseWriterLocker.EnterScope())
        {
            SqliteDatabaseHelper.RunCommand(_writerConnection, new CreateDisallowedUrisTableCommand(), _logger, _logTimeTaken);
        }
    }

    public void Dispose()
    {
        // The flag makes repeat calls do nothing.
        if (_isDisposed == false)
        {
            // Taking the writer lock means an insert already in progress finishes before the
            // writer connection is closed.
            using (_databaseWriterLocker.EnterScope())
            {
                _writerConnection?.Dispose();
                SqliteDatabaseHelper.DisposeConnection(_writerConnection);
                _isDisposed = true;
            }

            _readerConnectionPool?.Dispose();
        }
    }
}
