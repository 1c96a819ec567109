/*
 * Updates a stored GoogleAccount from the object given at construction, passing the builder the
 * names of any token properties that are empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Google;

public sealed class UpdateGoogleAccountCommand : DatabaseCommandBase
{
	private readonly GoogleAccount _googleAccount;

	public UpdateGoogleAccountCommand(GoogleAccount googleAccount)
	{
		if (googleAccount == null)
		{
			throw new ArgumentNullException("googleAccount");
		}

		_googleAccount = googleAccount;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Names are added only for empty properties. If both token fields are set, the list passed
		// on is empty.
		List<string> list = new List<string>();
		
		// Both spellings, RefeshToken and RefreshToken, exist on GoogleAccount and are checked
		// separately.
		if (_googleAccount.RefeshToken.IsNullOrEmpty())
		{
			list.Add("RefeshToken");
		}
		
		if (_googleAccount.RefreshToken.IsNullOrEmpty())
		{
			list.Add("RefreshToken");
		}
		
		string sql = SqliteSqlBuilder.Update<GoogleAccount>(list);
		// Runs inside the caller's transaction, with the account object supplying the parameter
		// values.
		connection.Execute(sql, _googleAccount, transaction);
	}
}
