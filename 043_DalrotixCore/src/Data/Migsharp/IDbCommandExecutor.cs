/*
 * Runs a database command that returns no result set.
 */
using System.Data;

namespace Dalrotix.Core.Data.Migsharp;

public interface IDbCommandExecutor
{
	void ExecuteNonQuery(IDbCommand command);
}
