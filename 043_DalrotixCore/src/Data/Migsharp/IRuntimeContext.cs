using System.Data;

namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// This interface is a helper with regard to bringing RuntimeContext and MigrationContext together.
/// </summary>
public interface IRuntimeContext : IMigrationContext
{
	IDbConnection Connection
	{
		get;
	}

	/// <summary>
	/// Nullable: a step may run with no transaction.
	/// </summary>
	IDbTransaction? Transaction
	{
		get;
	}

	IDbCommandExecutor CommandExecutor
	{
		get;
	}

	IDbCommand CreateCommand();
}
