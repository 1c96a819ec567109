/*
 * Updates a stored UrlGroup with SQL from SqliteSqlBuilder.Update, binding the group's properties
 * as Dapper parameters inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.UrlGroups.Commands;

public sealed class UpdateUrlGroupCommand : DatabaseCommandBase
{
    private readonly UrlGroup _urlGroup;

    public UpdateUrlGroupCommand(UrlGroup urlGroup)
    {
        _urlGroup = urlGroup;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = SqliteSqlBuilder.Update<UrlGroup>(null);
        // The affected-row count is discarded, so a statement that matches no row goes unreported.
        connection.Execute(sql, _urlGroup, transaction);
    }
}
