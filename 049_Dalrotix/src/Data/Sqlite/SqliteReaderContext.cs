/*
 * Read-side context that runs each query on a new connection, using the connection string from the
 * SqliteContext base. Any exception is logged with the query name and data source and becomes
 * default(TResult), which is null for reference types.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Queries;
using Serilog;

namespace Dalrotix.Data.Sqlite;

public sealed class SqliteReaderContext : SqliteContext
{
    public SqliteReaderContext(ILogger logger, string dataSource) : base(logger, dataSource, SqliteContextType.Reader)
    {
    }

    public TResult? Query<TResult>(IDapperQuery<TResult> query)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.OpenConnection(true);
        // A deferred serializable transaction takes no lock until the first read. It is never
        // committed, so disposing it at the end of the method rolls it back.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable, deferred: true);

        try
        {
            return query.Execute(connection, transaction);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error executing database query {QueryName} for {DataSource}", query.QueryName, Datasource);
        }

        return default;
    }

    /// <summary>
    /// Runs with no explicit transaction, and the query receives a command already bound to the
    /// open connection.
    /// </summary>
    public TResult? Query<TResult>(ISqliteQuery<TResult?> query)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.OpenConnection(true);
        using var command = connection.CreateCommand();
        
        try
        {
            return query.Execute(command);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error executing database query {QueryName} for {DataSource}", query.QueryName, Datasource);
        }

        return default;
    }
}
