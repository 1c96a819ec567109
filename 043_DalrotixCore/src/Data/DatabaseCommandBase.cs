using System.Data;
using Dalrotix.Core.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Data;

/// <summary>
/// Every command gets the same shared logger when it is constructed, before any subclass
/// constructor body runs.
/// </summary>
public abstract class DatabaseCommandBase : IDatabaseCommand
{
	public Serilog.ILogger Logger { get; }

	protected DatabaseCommandBase()
	{
		Logger = LoggerInstance.LokiLogger;
	}

	/// <summary>
	/// Older commands serialise their writes on this shared lock.
	/// </summary>
	protected static readonly Lock Locker = new();

	private IDbTransaction? _transaction;

	/// <summary>
	/// Sessions run every command in this form. Older commands override Validate and
	/// Execute(connection) instead; they get the caller's transaction through ExecuteWithTransaction.
	/// </summary>
	public virtual void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		_transaction = transaction;
		Validate();
		Execute(connection);
	}

	public virtual void Execute(IDbConnection connection) =>
		throw new NotSupportedException($"{GetType().Name} overrides neither Execute overload.");

	public virtual void Validate()
	{
	}

	/// <summary>
	/// Runs the work in the caller's transaction when there is one, else in its own, committed here.
	/// </summary>
	protected void ExecuteWithTransaction(IDbConnection connection, Action<IDbTransaction> work) =>
		ExecuteQueryWithTransaction(connection, transaction => { work(transaction); return 0; });

	protected TResult ExecuteQueryWithTransaction<TResult>(IDbConnection connection, Func<IDbTransaction, TResult> work)
	{
		if (_transaction is not null)
		{
			return work(_transaction);
		}

		using var transaction = connection.BeginTransaction();
		var result = work(transaction);
		transaction.Commit();
		return result;
	}
}
