/*
 * Inserts a Google account row within the caller's connection and transaction, then writes the
 * first integer the query returns back onto the same account object as its Id.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Google;

public sealed class InsertGoogleAccountCommand : DatabaseCommandBase
{
	private readonly GoogleAccount _googleAccount;

	public InsertGoogleAccountCommand(GoogleAccount googleAccount)
	{
		if (googleAccount == null)
		{
			throw new ArgumentNullException("googleAccount");
		}

		_googleAccount = googleAccount;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Local time, set before the insert so it is stored with the row.
		_googleAccount.Added = DateTime.Now;
		string commandText = SqliteSqlBuilder.InsertWithRowId<GoogleAccount>();
		var source = connection.Query<int>(commandText, _googleAccount, transaction);
		// FirstOrDefault leaves Id at 0 when the query yields no rows.
		_googleAccount.Id = source.FirstOrDefault();
	}
}
