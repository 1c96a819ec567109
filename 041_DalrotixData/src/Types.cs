/*
 * Defines the context contracts and the names of the database kinds. One interface is synchronous
 * and untyped, one is synchronous and Dapper-typed, and one is asynchronous with cancellation and
 * pagination.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Data.Cqrs.Commands;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Data;



public interface IDatabaseContext
{
	/// <summary>
	/// TResult is chosen by the caller here, since ICommand carries no result type.
	/// </summary>
	TResult Execute<TResult>(ICommand command);

	TResult Query<TResult>(IQuery query);
}


public interface IDapperDatabaseContext
{
	TResult Execute<TResult>(IDapperCommand<TResult> command);

	TResult Query<TResult>(IDapperQuery<TResult> query);
}


public interface IDatabaseAsyncContext
{
	Task<TResult> ExecuteAsync<TResult>(IAsyncCommand<TResult> command, CancellationToken cancellationToken = default);

	Task<TResult> QueryAsync<TResult>(IAsyncQuery<TResult> query, CancellationToken cancellationToken = default);

	string Pagination(int rows, int offset);
}


public static class DatabaseKeys
{
	/// <summary>
	/// nameof makes each key's value equal to its own name, for example "SqlServer".
	/// </summary>
	public const string SqlServer = nameof(SqlServer);

	public const string MariaDb = nameof(MariaDb);

	public const string Postgres = nameof(Postgres);

	public const string McpControlPlane = nameof(McpControlPlane);
}
