/*
 * Drops the UrlHints table inside the caller's transaction; IF EXISTS turns this into a no-op when
 * the table is absent.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Urls.Commands;

public sealed class DropUrlHintsTableCommand : IDatabaseCommand
{
    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        string sql = $"DROP TABLE IF EXISTS UrlHints;";
        connection.Execute(sql, null, transaction);
    }
}
