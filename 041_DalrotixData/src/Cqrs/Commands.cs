using System.Data;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Data.Cqrs.Commands;

/// <summary>
/// A write against a database; the name is used in logs and error messages.
/// </summary>
public interface ICommand
{
	string CommandName { get; }
}

/// <summary>
/// A command run through Dapper on the caller's connection, inside the caller's transaction.
/// </summary>
public interface IDapperCommand<out TResult> : ICommand
{
	TResult Execute(IDbConnection connection, IDbTransaction transaction);
}

/// <summary>
/// A command that fills and runs a SqliteCommand the caller created (and enlisted) for it.
/// </summary>
public interface ISqliteCommand<out TResult> : ICommand
{
	TResult Execute(SqliteCommand command);
}

/// <summary>
/// A command handed to an IDatabaseAsyncContext.
/// </summary>
public interface IAsyncCommand<out TResult> : ICommand
{
}
