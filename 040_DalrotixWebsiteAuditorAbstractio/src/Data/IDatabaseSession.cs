/*
 * Contract for a database session with separate read and write locks and a settable connection
 * string. Work can run as delegates given a connection and transaction, as command or query
 * objects, or as raw SQL with optional parameters. Attach-style calls pass only a connection. It
 * also covers schema migration and WAL checkpoints in truncate and passive modes.
 */
using System;
using System.Data;
using System.Threading;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseSession
{
    Lock ReadConnectionLocker { get; }
    Lock WriteConnectionLocker { get; }
    string ConnectionString { get; set; }
    void ExecuteWithAttach(Action<IDbConnection> doWork);
    void QueryWithAttach(Action<IDbConnection> doWork);
    void ExecuteCommand(IDatabaseProcessCommand command);
    void ExecuteCommand(IDatabaseCommand command);
    TResult ExecuteScalar<TResult>(string sql, object? param = null);
    void Execute(Action<IDbConnection, IDbTransaction> doWork);
    void Execute(string sql, object? param = null);
    void Query(Action<IDbConnection, IDbTransaction> doWork);
    TResult Query<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
    TResult Query<TResult>(IDatabaseQuery<TResult> query);
    TResult QueryWithAttach<TResult>(IDatabaseQueryWithAttach<TResult> query);
    void Migrate();
    void MigrateDatabaseSchema();
    void ExecuteTruncateWalCheckPoint();
    void ExecutePassiveWalCheckPoint();
}
