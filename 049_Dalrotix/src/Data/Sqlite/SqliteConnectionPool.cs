/*
 * Keeps a fixed number of open read connections to one SQLite database and lends each to one
 * caller at a time. The constructor opens maxPoolSize connections through
 * SqliteDatabaseHelper.OpenReadConnection and queues them. A semaphore with the same count makes
 * RentConnection block once that many are out. ReturnConnection requeues an open connection or
 * disposes a closed one, then releases the semaphore. Each rented connection must be returned
 * exactly once, which the ExecuteWithConnection overloads do in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Core.Data;
namespace Dalrotix.Data.Sqlite;

public sealed class SqliteConnectionPool : IDisposable
{
    private readonly ConcurrentQueue<SqliteConnection> _connectionPool = new();
    private readonly SemaphoreSlim _poolSemaphore;
    private readonly string _connectionString;
    private readonly string _dataSource;
    private readonly ILogger _logger;
    private readonly bool _logTimeTaken;
    private readonly int _maxPoolSize;
    /// <summary>
    /// Counts connections created and not yet discarded; it is changed through Interlocked because
    /// rents and returns can run on different threads.
    /// </summary>
    private int _currentPoolSize;
    private bool _isDisposed;

    public SqliteConnectionPool(
        string connectionString,
        ILogger logger,
        bool logTimeTaken,
        int maxPoolSize = 5)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        // The data source is kept only to label log messages.
        _dataSource = new SqliteConnectionStringBuilder(_connectionString).DataSource;
        _logger = logger?.ForContext<SqliteConnectionPool>() ?? throw new ArgumentNullException(nameof(logger));
        _logTimeTaken = logTimeTaken;
        _maxPoolSize = maxPoolSize;
        _poolSemaphore = new SemaphoreSlim(_maxPoolSize, _maxPoolSize);

        // Connections are opened eagerly here rather than on first rent.
        InitializeConnectionPool();
    }

    public int CurrentPoolSize => _currentPoolSize;
    public int MaxPoolSize => _maxPoolSize;

    private void InitializeConnectionPool()
    {
        for (var i = 0; i < _maxPoolSize; i++)
        {
            var connection = CreateConnection();
            _connectionPool.Enqueue(connection);
            Interlocked.Increment(ref _currentPoolSize);
        }
    }

    private SqliteConnection CreateConnection()
    {
        return SqliteDatabaseHelper.OpenReadConnection(_connectionString, _logger, _logTimeTaken);
    }

    public SqliteConnection RentConnection()
    {
        if (_isDisposed)
        {
            return null;
        }
        try
        {
            // Blocks with no timeout until a slot is free. Each successful Wait must be matched by
            // exactly one Release, which happens in ReturnConnection, or below when creating a
            // connection fails.
            _poolSemaphore.Wait();
            if (_connectionPool.TryDequeue(out var connection))
            {
                if (connection.State == ConnectionState.Open)
                {
                    return connection;
                }

                // A queued connection that is no longer open is discarded, and a new one is
                // created below in its place.
                connection.Dispose();
                Interlocked.Decrement(ref _currentPoolSize);
            }

            try
            {
                // Reached when the queue was empty or held only a dead connection.
                connection = CreateConnection();
            }
            catch
            {
                // Gives the slot back so that a failed creation does not permanently reduce the
                // number of possible rentals. The rethrow is then caught by the general handler
                // below, logged, and turned into a null result.
                _poolSemaphore.Release();
                throw;
            }
            return connection;
        }
        catch (OperationCanceledException)
        {
            // Application is shutting down - this is expected
            return null;
        }
        catch (ObjectDisposedException)
        {
            // Semaphore/Connection was disposed during shutdown - this is expected
            return null;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error renting connection from pool for {DataSource}", _dataSource);
            return null;
        }
    }

    public void ReturnConnection(SqliteConnection connection)
    {
        // After Dispose the semaphore is already gone, so the connection is simply disposed and no
        // slot is released.
        if (_isDisposed)
        {
            connection?.Dispose();
            return;
        }

        try
        {
            if (connection != null && connection.State == ConnectionState.Open)
            {
                _connectionPool.Enqueue(connection);
            }
            else
            {
                connection?.Dispose();
                Interlocked.Decrement(ref _currentPoolSize);
            }

            // Released only after the enqueue, so a waiting renter finds the connection already in
            // the queue.
            _poolSemaphore.Release();
        }
        catch (OperationCanceledException)
        {
            // Application is shutting down - this is expected
        }
        catch (ObjectDisposedException)
        {
            // Semaphore/Connection was disposed during shutdown - this is expected
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error returning connection to pool for {DataSource}", _dataSource);
        }
    }

    /// <summary>
    /// Returns defaultValue without running action when no connection could be rented, for example
    /// after Dispose. The connection goes back to the pool even if action throws.
    /// </summary>
    public T ExecuteWithConnection<T>(Func<SqliteConnection, T> action, T defaultValue = default)
    {
        var connection = RentConnection();
        if (connection == null)
        {
            return defaultValue;
        }

        try
        {
            return action(connection);
        }
        finally
        {
            ReturnConnection(connection);
        }
    }

    public void ExecuteWithConnection(Action<SqliteConnection> action)
    {
        var connection = RentConnection();
        if (connection == null)
        {
            return;
        }

        try
        {
            action(connection);
        }
        finally
        {
            ReturnConnection(connection);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        // Only connections still in the queue are disposed here; rented ones are disposed when
        // their holders return them.
        while (_connectionPool.TryDequeue(out var connection))
        {
            connection?.Dispose();
        }

        _poolSemaphore?.Dispose();
    }
}
