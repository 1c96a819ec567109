/*
 * Deletes every stored Google account row whose ClientId is null, inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Google;

public sealed class DeleteOldGoogleAccountsCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction) =>
        connection.Execute("DELETE FROM GoogleAccount WHERE ClientId IS NULL", new { }, transaction);
}
