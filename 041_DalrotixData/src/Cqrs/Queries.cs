using System.Data;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Data.Cqrs.Queries;

/// <summary>
/// A read against a database; the name is used in logs and error messages.
/// </summary>
public interface IQuery
{
	string QueryName { get; }
}

/// <summary>
/// A query run through Dapper on the caller's connection, inside the caller's transaction.
/// </summary>
public interface IDapperQuery<out TResult> : IQuery
{
	TResult Execute(IDbConnection connection, IDbTransaction transaction);
}

/// <summary>
/// A query that fills and runs a SqliteCommand the caller created for it.
/// </summary>
public interface ISqliteQuery<out TResult> : IQuery
{
	TResult Execute(SqliteCommand command);
}

/// <summary>
/// A query handed to an IDatabaseAsyncContext.
/// </summary>
public interface IAsyncQuery<out TResult> : IQuery
{
}
