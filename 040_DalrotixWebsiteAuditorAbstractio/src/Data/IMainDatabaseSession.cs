/*
 * Extends the database session with a Serilog logger, connection-string creation, backups to a
 * default or a given path and file name, and database file path lookups. It also adds Dapper
 * CommandDefinition queries and scalars, an Execute that returns a result, and an asynchronous
 * Execute.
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
    string CreateConnectionString();
    void BackupDatabase();
    void BackupDatabase(string destinationPath, string fileName);
    bool DoesDatabaseFileExists();
    string DatabaseFilePath();
    string BackupDatabaseFilePath();
    IEnumerable<TResult> Query<TResult>(CommandDefinition commandDefinition);
    TResult ExecuteScalar<TResult>(CommandDefinition commandDefinition);
    TResult Execute<TResult>(Func<IDbConnection, IDbTransaction, TResult> doWork);
    Task ExecuteAsync(Action<IDbConnection, IDbTransaction> doWork);
}
