/*
 * Creates the Links table, keyed by HtmlNodeUrlTextHash, if it is not already there.
 */
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Sqlite;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching.Commands;

public sealed class CreateLinksTableCommand : ISqliteCommand<bool>
{
    /// <summary>
    /// WITHOUT ROWID keeps rows in HtmlNodeUrlTextHash order, the key that
    /// InsertHrefNodeUrlTextHashCommand's conflict clause tests. IF NOT EXISTS lets the command run
    /// repeatedly.
    /// </summary>
    private static readonly string Sql = @"CREATE TABLE IF NOT EXISTS Links (
                HtmlNodeUrlTextHash INTEGER PRIMARY KEY,
                Location INTEGER,                
                IsInternal INTEGER,
                ContainsBookmark INTEGER           
            ) WITHOUT ROWID;
        ";

    public string CommandName => "CreateLinkStatsTableCommand";
    
    public bool Execute(SqliteCommand command)
    {
        command.CommandText = Sql;

        return command.ExecuteScalar() != null;
    }
}
