/*
 * Writes a batch of URL hint rows in one statement: SqliteSqlBuilder.BulkInsert turns the
 * constructor's list into SQL text, which Dapper runs without parameters inside the caller's
 * transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Urls.Commands;

public class InsertUrlHintsCommand : IDatabaseCommand
{
    private readonly List<UrlHints> _urlsToSave;

    public InsertUrlHintsCommand(List<UrlHints> urlsToSave) => _urlsToSave = urlsToSave;

    public void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = SqliteSqlBuilder.BulkInsert(_urlsToSave, false);
        connection.Execute(sql, null, transaction);
    }
}
