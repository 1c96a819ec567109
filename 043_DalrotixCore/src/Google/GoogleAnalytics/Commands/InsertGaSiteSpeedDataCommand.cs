/*
 * Writes a list of site-speed records to the database inside the caller's transaction, using an
 * insert statement built from the GaSpeedData type.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Google.GoogleAnalytics.Commands;

public sealed class InsertGaSiteSpeedDataCommand : DatabaseCommandBase
{
    private readonly List<GaSpeedData> _urls;

    public InsertGaSiteSpeedDataCommand(List<GaSpeedData> urls)
    {
        _urls = urls;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = SqliteSqlBuilder.Insert<GaSpeedData>();
        // Because the list is passed as the parameter object, Dapper runs the statement once per
        // item and binds that item's properties as parameters.
        connection.Execute(sql, _urls, transaction);
    }
}
