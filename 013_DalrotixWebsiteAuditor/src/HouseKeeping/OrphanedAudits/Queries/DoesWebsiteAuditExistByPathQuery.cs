/*
 * Database query that reports whether any WebsiteAudit row's DataDirectoryPath equals the given
 * path after both sides pass through LOWER; a count above zero yields true.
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
        this._databasePath = databasePath;
    }

    public bool Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        const string QUERY = @"SELECT COUNT(0) FROM WebsiteAudit WHERE LOWER(DataDirectoryPath) = LOWER(@DataDirectoryPath) LIMIT 1";
        return connection.ExecuteScalar<int>(QUERY, new { DataDirectoryPath = this._databasePath }, transaction) > 0;
    }
}
