/*
 * Database session contract that runs work as delegates given a connection and a transaction, with
 * result-returning Execute and Query forms beside Migrate.
 */
#nullable enable

using System;
using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IAuthAuditDatabaseSession
{
	public void Migrate();
	public void Execute(Action<IDbConnection, IDbTransaction> doWork);
	public TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
	public TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
}
