using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Core.Data;
using Serilog;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Sqlite;
using Dalrotix.Core.WebsiteAuditor.UrlList.Commands;
using Dalrotix.Core.WebsiteAuditor.UrlList.Queries;
using SqliteConnectionPool = Dalrotix.Data.Sqlite.SqliteConnectionPool;

namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public sealed class UrlListUrlsDbStore : IUrlListUrlsStore, IDisposable
{
    public static readonly string DatabaseName = "urllist.db";

    private readonly ILogger _logger;
    private readonly bool _logTimeTaken;
    private readonly SqliteConnectionPool _readerConnectionPool;
    private readonly SqliteConnection _writerConnection;
    /// <summary>
    /// Guards the single writer connection; every write and the writer's disposal take this lock.
    /// </summary>
    private readonly Lock _databaseWriterLocker = new();

    /// <summary>
    /// Lets repeat calls to Dispose return early; it is set inside the writer lock.
    /// </summary>
    private bool _isDisposed;

    public UrlListUrlsDbStore(ILogger logger, string dataDirectory, bool logTimeTaken)
    {
        _logger = logger.ForContext<UrlListUrlsDbStore>();
        _logTimeTaken = logTimeTaken;

        var fullPath = Path.Combine(dataDirectory, DatabaseName);

        // Step 1: Create database with pragmas (handles WAL mode setup and database creation)
        SqliteDatabaseHelper.CreateDatabaseWithPragmas(fullPath, _logger, _logTimeTaken);

        // Connection strings come from the static service provider, so an IConnectionStringBuilder
        // must be registered before this store is built.
        var connectionStringBuilder = StaticServiceProvider.ServiceCollection.GetRequiredService<Dalrotix.Core.Data.IConnectionStringBuilder>();
        var readOnlyConnStr = SqliteDatabaseHelper.ReadOnlyConnectionString(connectionStringBuilder, fullPath);
        _readerConnectionPool = new SqliteConnectionPool(readOnlyConnStr, _logger, _logTimeTaken);

        var readWriteConnStr = SqliteDatabaseHelper.ReadWriteConnectionString(connectionStringBuilder, fullPath);
        _writerConnection = SqliteDatabaseHelper.OpenWriteConnection(readWriteConnStr, _logger, _logTimeTaken);

        CreateTables();
    }

    /// <summary>
    /// Runs on a pooled read-only connection without taking the writer lock; an empty list is
    /// supplied as the pool call's default value.
    /// </summary>
    public IReadOnlyList<string> FetchUrls(long auditId)
    {
        return _readerConnectionPool.ExecuteWithConnection(
            connection => connection.RunQuery(new FetchUrlListUrlsQuery(auditId), _logger, _logTimeTaken),
            []);
    }

    public void InsertUrls(IReadOnlyList<UrlListUrl> bulkUrlRecords)
    {
        // An empty batch returns before taking the lock; a null list throws here.
        if (!bulkUrlRecords.Any())
        {
            return;
        }

        using (_databaseWriterLocker.EnterScope())
        {
            _writerConnection.RunCommand(new InsertUrlListUrlsCommand(bulkUrlRecords), _logger, _logTimeTaken);
        }
    }

    public void DeleteUrls(long auditId)
    {
        using (_databaseWriterLocker.EnterScope())
        {
            _writerConnection.RunCommand(new DeleteUrlListUrlsCommand(), _logger, _logTimeTaken);
        }
    }

    private void CreateTables()
    {
        using (_databaseWriterLocker.EnterScope())
        {
            _writerConnection.RunCommand(new CreateUrlListUrlsTableCommand(), _logger, _logTimeTaken);
        }
    }

    /// <summary>
    /// Disposes the writer inside the lock, so no locked write can be running, and passes it to the
    /// helper for its own cleanup. The reader pool is disposed afterwards, outside the lock.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        using (_databaseWriterLocker.EnterScope())
        {
            _writerConnection?.Dispose();
            SqliteDatabaseHelper.DisposeConnection(_writerConnection);
            _isDisposed = true;
        }

        _readerConnectionPool?.Dispose();
    }
}
