/*
 * Returns breadcrumbs at one depth whose Filter lies under a parent filter, using a SQLite GLOB
 * match.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Breadcrumbs.Queries;

public sealed class FetchChrildrenBreadcrumbsQuery(string filter, int depth) : IDatabaseQuery<IEnumerable<Breadcrumb>>
{
    private readonly string? _filter = filter?.TrimEnd('/');
    private readonly int _depth = depth;

    public IEnumerable<Breadcrumb> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        var filter = _filter + "/*";

        const string sql = $"SELECT * FROM Breadcrumb WHERE Depth = @Depth AND Filter GLOB @Filter";

        return connection.Query<Breadcrumb>(sql, new { Filter = filter, Depth = _depth }, transaction);
    }
}
