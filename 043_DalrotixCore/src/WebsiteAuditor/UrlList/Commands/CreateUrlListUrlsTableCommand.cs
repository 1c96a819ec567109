/*
 * Creates the UrlListUrl table if it doesn't already exist, with an auto-incrementing integer Id
 * and a required Url text column, and returns ExecuteNonQuery's result.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.WebsiteAuditor.UrlList.Commands;

public sealed class CreateUrlListUrlsTableCommand : ISqliteCommand<int>
{
    public string CommandName { get; } = "CreateBulkUrlsTable";

    public int Execute(SqliteCommand command)
    {
        command.CommandText = $"""

            CREATE TABLE IF NOT EXISTS UrlListUrl (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Url TEXT NOT NULL
            )
            """;

        return command.ExecuteNonQuery();
    }
}
