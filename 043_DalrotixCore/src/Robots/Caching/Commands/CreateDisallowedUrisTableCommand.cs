using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Robots.Caching.Commands;

public sealed class CreateDisallowedUrisTableCommand : ISqliteCommand<int>
{
    /// <summary>
    /// Must match the schema in DisallowedUrisSqliteCache; IF NOT EXISTS makes repeated runs
    /// harmless.
    /// </summary>
    private const string CreateTableSql = """
                                          CREATE TABLE IF NOT EXISTS DisallowedUris (
                                              UriHash INTEGER PRIMARY KEY,
                                              Url     TEXT,
                                              Rule    TEXT,
                                              UriSource  INTEGER DEFAULT 0
                                          ) WITHOUT ROWID;
                                          """;

    /// <summary>
    ///     Get the name of the command
    /// </summary>
    public string CommandName => "CreateDisallowedUrisTable";

    /// <summary>
    ///     Execute the command using the supplied database command
    /// </summary>
    /// <param name="command">SqliteCommand to execute command</param>
    /// <returns>Number of rows affected</returns>
    public int Execute(SqliteCommand command)
    {
        command.CommandText = CreateTableSql;

        // Returns 0 for DDL whether or not the table already existed.
        return command.ExecuteNonQuery();
    }
}
