/*
 * Answers whether any WebsiteAuditCrawl row's DataDirectoryPath matches a given directory path,
 * run through a database session as a boolean query.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Queries;

public sealed class DoesWebsiteAuditCrawlExistByPathQuery : IDatabaseQuery<bool>
{
    private readonly string _databasePath;

    public DoesWebsiteAuditCrawlExistByPathQuery(string databasePath)
    {
        _databasePath = databasePath;
    }

    public string DatabasePath => _databasePath;

    public bool Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // LOWER on both sides makes the match case-insensitive but otherwise exact, so a path
        // differing by a trailing separator does not match.
        var sql = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE LOWER(DataDirectoryPath) = LOWER(@DataDirectoryPath) LIMIT 1";
        return connection.ExecuteScalar<int>(sql, new { DataDirectoryPath = _databasePath }, transaction) > 0;
    }
}
