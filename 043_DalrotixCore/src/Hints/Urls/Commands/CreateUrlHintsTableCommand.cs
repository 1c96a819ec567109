/*
 * Creates the UrlHints table if it does not already exist, inside the caller's transaction. Each
 * row holds one integer URL hash as its key and one blob of hint bits. WITHOUT ROWID makes the
 * hash itself the table key.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Urls.Commands;

public sealed class CreateUrlHintsTableCommand : IDatabaseCommand
{
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = """
                           CREATE TABLE IF NOT EXISTS UrlHints (
                               UrlHash INTEGER PRIMARY KEY,
                               Hints BLOB
                           ) WITHOUT ROWID;
                           """;
        connection.Execute(sql, null, transaction);
    }
}
