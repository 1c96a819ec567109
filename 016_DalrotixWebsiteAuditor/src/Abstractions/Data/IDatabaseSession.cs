/*
 * Session contract for the ways work reaches the database: delegates that receive a connection and
 * a transaction, command and query objects, attach variants whose delegates get only a connection,
 * raw SQL with an optional parameter object, schema migration and two checkpoint calls. Two Lock
 * instances are exposed for callers to synchronize on, and the connection string is settable.
 * Unless an implementation overrides TryExecuteCommand, the default body never runs the command
 * and returns a failed receipt that carries a NotSupportedException.
 */
using System;
using System.Data;
using System.Threading;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseSession
{
	public Lock ReadConnectionLocker { get; }
	public Lock WriteConnectionLocker { get; }
	public string ConnectionString { get; set; }

	public void ExecuteWithAttach(Action<IDbConnection> doWork);
	public void QueryWithAttach(Action<IDbConnection> doWork);
	public void ExecuteCommand(IDatabaseProcessCommand command);
	public void ExecuteCommand(IDatabaseCommand command);
	public TResult? ExecuteScalar<TResult>(string sql, object? param = null);
	public void Execute(Action<IDbConnection, IDbTransaction> doWork);
	public void Execute(string sql, object? param = null);
	public void Query(Action<IDbConnection, IDbTransaction> doWork);
	public TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
	public TResult Query<TResult>(IDatabaseQuery<TResult> query);
	public TResult QueryWithAttach<TResult>(IDatabaseQueryWithAttach<TResult> query);
	public void Migrate();
	public void MigrateDatabaseSchema();
	public void ExecuteTruncateWalCheckPoint();
	public void ExecutePassiveWalCheckPoint();

	/// <summary>
	/// Executes a linked command and reports whether linked commit targets observed it.
	/// Existing sessions do not yet provide a commit receipt and therefore report failure.
	/// </summary>
	public DatabaseCommandReceipt TryExecuteCommand(IDatabaseCommand command) =>
		DatabaseCommandReceipt.Failed(new NotSupportedException($"{GetType().Name} does not implement TryExecuteCommand; no commit receipt is available."));
}
