/*
 * Contract for a database session that runs delegates on a connection and transaction, through
 * separate Execute and Query calls, and migrates the schema.
 */
using System;
using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IAuthAuditDatabaseSession
{
    public void Migrate();
    void Execute(Action<IDbConnection, IDbTransaction> doWork);
    TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
    TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
}
