/*
 * Removes every ContentSearchData row whose Count is zero, on the caller's connection and inside
 * the caller's transaction when one is given.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.ContentSearch.Commands;

public sealed class DeleteZeroContentSearchEntriesCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        var sql = 
            "DELETE FROM ContentSearchData WHERE [Count] = 0";

        connection.Execute(sql, transaction: transaction);
    }
}
