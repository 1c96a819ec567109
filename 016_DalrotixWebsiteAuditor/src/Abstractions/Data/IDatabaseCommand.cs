/*
 * A command object run against a supplied connection, with an optional transaction.
 */
#nullable enable

using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseCommand
{
	public void Execute(IDbConnection connection, IDbTransaction? transaction);
}
