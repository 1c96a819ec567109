/*
 * Loads one UrlGroup by the Id given at construction, using Dapper inside the caller's
 * transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.UrlGroups.Queries;

public sealed class GetUrlGroupQuery : IDatabaseQuery<UrlGroup>
{
    private readonly int _id;

    public GetUrlGroupQuery(int id)
    {
        _id = id;
    }

    public UrlGroup Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = "SELECT * FROM UrlGroup WHERE Id = @Id LIMIT 1";
        var param = new { Id = _id };

        // FirstOrDefault turns an empty result into null, and LIMIT 1 keeps at most one row coming
        // back.
        return connection.Query<UrlGroup>(sql, param, transaction).FirstOrDefault();
    }
}
