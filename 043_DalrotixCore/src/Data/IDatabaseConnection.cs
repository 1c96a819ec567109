/*
 * Defines a database session that hands connections to caller-supplied delegates and runs query
 * and command objects against them. Query objects receive both a connection and a transaction,
 * while process commands receive separate write and read connections. The session extends
 * IDisposable, so whoever owns it disposes it.
 */
using System;
using System.Data;

namespace Dalrotix.Core.Data
{
    public interface IDatabaseSession : IDisposable
    {
        string ConnectionString { get; set; }
        TResult WithConnection<TResult>(Func<IDbConnection, TResult> doWork);
        TResult WithReadConnection<TResult>(Func<IDbConnection, TResult> doWork);
        /// <summary>
        /// This overload passes a transaction to the delegate along with the connection.
        /// </summary>
        TResult WithConnection<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
        void Execute(IDatabaseCommand command);
        System.Threading.Tasks.Task ExecuteAsync(IDatabaseCommandAsync command);
        void ExecuteWithoutLock(IDatabaseCommand command);
        TResult Query<TResult>(IDatabaseQuery<TResult> query);
        System.Threading.Tasks.Task<TResult> QueryAsync<TResult>(IDatabaseQueryAsync<TResult> query);
        TResult QueryWithLock<TResult>(IDatabaseQuery<TResult> query);

        void Migrate();
        void InitiateWalCheckPoint();
        void Optimize();
    }

    /// <summary>
    /// The out modifier makes the interface covariant, so an IDatabaseQuery&lt;string&gt; can be
    /// passed where an IDatabaseQuery&lt;object&gt; is expected.
    /// </summary>
    public interface IDatabaseQuery<out TResult>
    {
        TResult Execute(IDbConnection connection, IDbTransaction transaction);
    }

    public interface ISavedPagedDatabaseQuery<out TResult> : IDatabaseQuery<TResult>
    {
        int PageSize { get; }
        int PageIndex { get; }
    }

    public interface IProcessDatabaseCommand
    {
        void Execute(IDbConnection writeConnection, IDbConnection readConnection);
    }

    internal interface IProcessDatabaseSession : IDatabaseSession
    {
        void ExecuteCommand(IProcessDatabaseCommand command);
    }
}
