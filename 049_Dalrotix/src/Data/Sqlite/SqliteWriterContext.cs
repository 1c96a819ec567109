/*
 * Runs one write command inside a serializable, non-deferred transaction, committing on success
 * and rolling back on failure. Each call opens and disposes its own connection, transaction and
 * command, so no state is shared between calls.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Data.Sqlite;

public sealed class SqliteWriterContext : SqliteContext
{
    public SqliteWriterContext(ILogger logger, string dataSource) : base(logger, dataSource, SqliteContextType.Writer)
    {
    }

    public void ExecuteCommand<TResult>(ISqliteCommand<TResult> command)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.OpenConnection(reader: false);
        // With deferred false, the write lock is taken when the transaction begins rather than at
        // the first write.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable, deferred: false);
        using var sqliteCommand = connection.CreateCommand();

        try
        {
            command.Execute(sqliteCommand);
            transaction.Commit();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error executing database command {Operation} for {DataSource}", command.CommandName, Datasource);
            // Errors are logged and rethrown so callers can tell that the command failed.
            transaction.Rollback();
            throw;
        }
    }
}
