/*
 * Deletes the UrlGroup row whose Id was fixed at construction, using Dapper inside the caller's
 * transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.UrlGroups.Commands;

public sealed class DeleteUrlGroupCommand : DatabaseCommandBase
{
    private readonly int _id;

    public DeleteUrlGroupCommand(int id)
    {
        _id = id;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = "DELETE FROM UrlGroup WHERE Id = @Id";
        var param = new { Id = _id };

        // An Id with no matching row deletes nothing and raises no error, because the affected-row
        // count is discarded.
        connection.Execute(sql, param, transaction);
    }
}
