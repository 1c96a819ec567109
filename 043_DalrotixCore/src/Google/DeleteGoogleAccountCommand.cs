/*
 * Deletes one stored Google account row, matched by the Id of the account given to the
 * constructor, inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Google;

public sealed class DeleteGoogleAccountCommand : DatabaseCommandBase
{
    private readonly GoogleAccount _googleAccount;

    public DeleteGoogleAccountCommand(GoogleAccount googleAccount)
    {
        // A null account fails here, when the command is built, rather than later in Execute.
        _googleAccount = googleAccount ?? throw new ArgumentNullException(nameof(googleAccount));
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction) =>
        connection.Execute("DELETE FROM GoogleAccount WHERE Id = @Id", new { _googleAccount.Id }, transaction);
}
