/*
 * Database query that reports whether any WebsiteAuditCrawl row's DataDirectoryPath matches the
 * given path, ignoring case as far as the database's LOWER folds it.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Queries;

using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

public sealed class DoesWebsiteAuditCrawlExistByPathQuery : IDatabaseQuery<bool>
{
    private readonly string _databasePath;

    public DoesWebsiteAuditCrawlExistByPathQuery(string databasePath)
    {
        this._databasePath = databasePath;
    }

    public string DatabasePath => this._databasePath;

    public bool Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        const string QUERY = @"SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE LOWER(DataDirectoryPath) = LOWER(@DataDirectoryPath) LIMIT 1";
        // COUNT counts every matching row and returns a single value, so > 0 means at least one
        // match; LIMIT 1 does not change the count.
        return connection.ExecuteScalar<int>(QUERY, new { DataDirectoryPath = this._databasePath }, transaction) > 0;
    }
}
