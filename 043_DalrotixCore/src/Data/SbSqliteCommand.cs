using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.Data;

/// <summary>
/// Statements are never prepared ahead of execution, because calls to Prepare do nothing.
/// </summary>
public class SbSqliteCommand : SqliteCommand
{
    public SbSqliteCommand(string commandText) => CommandText = commandText;

    public SbSqliteCommand(string commandText, SqliteConnection connection) : this(commandText) => Connection = connection;

    public SbSqliteCommand(string commandText, SqliteConnection connection, SqliteTransaction transaction)
        : this(commandText, connection) =>
        Transaction = transaction;

    // Disabling this method prevents the max number of Sqlite database locks from being hit.
    public override void Prepare()
    {
    }
}
