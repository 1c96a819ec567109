/*
 * Writes a list of URL records to the database in one statement, within the transaction the caller
 * supplies.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Google.GoogleAnalytics.Commands;

public sealed class InsertGaUrlDataCommand : DatabaseCommandBase
{
    private readonly List<GaUrlData> _urls;

    public InsertGaUrlDataCommand(List<GaUrlData> urls)
    {
        _urls = urls;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = SqliteSqlBuilder.BulkInsert(_urls, false);
        // No parameters are passed, so the statement built from the list has to carry the row
        // values in its own text.
        connection.Execute(sql, null, transaction);
    }
}
