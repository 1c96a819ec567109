/*
 * Extends IDatabaseSession with a logger, connection-string creation, a parameterless backup and a
 * backup to a given path and name, database and backup file paths, Dapper CommandDefinition
 * overloads, and result-returning and async Execute forms.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Serilog;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IMainDatabaseSession : IDatabaseSession
{
	public ILogger Logger { get; }
	public string CreateConnectionString();
	public void BackupDatabase();
	public void BackupDatabase(string destinationPath, string fileName);
	public bool DoesDatabaseFileExists();
	public string DatabaseFilePath();
	public string BackupDatabaseFilePath();
	public IEnumerable<TResult> Query<TResult>(CommandDefinition commandDefinition);
	public TResult? ExecuteScalar<TResult>(CommandDefinition commandDefinition);
	public TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
	/// <summary>
	/// The delegate is a synchronous Action, so the work inside it cannot await; its transaction
	/// argument may be null.
	/// </summary>
	public Task ExecuteAsync(Action<IDbConnection, IDbTransaction?> doWork);
}
