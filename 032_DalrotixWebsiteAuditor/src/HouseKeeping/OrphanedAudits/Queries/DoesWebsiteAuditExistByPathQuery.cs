/*
 * Answers whether any WebsiteAudit row's DataDirectoryPath equals a given path, ignoring case, so
 * a project directory with an audit row can be told from one without.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.OrphanedAudits.Queries;

public sealed class DoesWebsiteAuditExistByPathQuery : IDatabaseQuery<bool>
{
    private readonly string _databasePath;

    public DoesWebsiteAuditExistByPathQuery(string databasePath)
    {
        _databasePath = databasePath;
    }

    public bool Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        var sql = "SELECT COUNT(0) FROM WebsiteAudit WHERE LOWER(DataDirectoryPath) = LOWER(@DataDirectoryPath) LIMIT 1";
        // A count above zero means at least one row matched.
        return connection.ExecuteScalar<int>(sql, new { DataDirectoryPath = _databasePath }, transaction) > 0;
    }
}
