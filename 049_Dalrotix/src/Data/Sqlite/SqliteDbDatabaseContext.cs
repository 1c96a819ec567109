using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Data.Sqlite;

/// <summary>
/// Database context that runs Dapper commands and queries against SQLite.
/// </summary>
/// <remarks>
/// Inherits from <see cref="IDapperDatabaseDatabaseContext"/>
/// <para>Uses <see cref="SqliteConnection"/></para>
/// </remarks>
public class SqliteDbDatabaseContext : IDapperDatabaseDatabaseContext
{
    private readonly ILogger _logger;
    private readonly DatabaseContextOptions _options;

    public SqliteDbDatabaseContext(ILogger logger, DatabaseContextOptions options)
    {
        // Tags every log entry with this context's concrete type as SourceContext.
        _logger = logger.ForContext(GetType());
        _options = options;
    }

    /// <summary>
    /// Opens a new connection for each call, using the read-side setup. The command's result is
    /// returned on success; on failure the transaction is rolled back and the error rethrown.
    /// </summary>
    public override TResult Execute<TResult>(IDapperCommand<TResult> command)
    {
        using (var connection = new SqliteConnection(_options.ConnectionString))
        {
            connection.OpenConnection(true);

            using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    var result = command.Execute(connection, transaction);
                    transaction.Commit();
                    return result;
                }
                catch (System.Exception e)
                {
                    // The {Command} placeholder has no matching argument, so it is written out
                    // literally.
                    _logger.Error(e, "Error executing database command {Command}");
                    transaction.Rollback();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Errors are logged and turned into default. The transaction is never committed, so it is
    /// rolled back when disposed; that is harmless for reads.
    /// </summary>
    public override TResult Query<TResult>(IDapperQuery<TResult> query)
    {
        using (var connection = new SqliteConnection(_options.ConnectionString))
        {
            connection.OpenConnection(true);

            using (var transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                try
                {
                    return query.Execute(connection, transaction);
                }
                catch (System.Exception e)
                {
                    _logger.Error(e, "Error executing database query {QueryName}", query.QueryName);
                }

                return default;
            }
        }
    }
}
