/*
 * Inserts a UrlGroup with SQL from SqliteSqlBuilder.InsertWithRowId. The scalar the statement
 * returns is written back into the group's Id, so the caller's object carries its new key once
 * Execute finishes.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.UrlGroups.Commands;

public sealed class InsertUrlGroupCommand : DatabaseCommandBase
{
    private readonly UrlGroup _urlGroup;

    public InsertUrlGroupCommand(UrlGroup urlGroup)
    {
        _urlGroup = urlGroup;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = SqliteSqlBuilder.InsertWithRowId<UrlGroup>();
        _urlGroup.Id = connection.ExecuteScalar<long>(sql, _urlGroup, transaction);
    }
}
