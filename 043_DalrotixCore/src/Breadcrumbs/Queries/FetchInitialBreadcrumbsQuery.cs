/*
 * Loads breadcrumbs for a first view and caps the size. When the table holds more than 3000 rows,
 * only rows with Depth below 3 come back; otherwise every row does.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Breadcrumbs.Queries;

public sealed class FetchInitialBreadcrumbsQuery : IDatabaseQuery<IEnumerable<Breadcrumb>>
{
    public IEnumerable<Breadcrumb> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        const string sqlCount = """
                                SELECT COUNT(0) FROM Breadcrumb
                                """;

        var breadcrumbCount = connection.ExecuteScalar<int>(sqlCount, new { }, transaction);

        // At exactly 3000 rows all are returned; at 3001 only depths under 3 are. The count and
        // the select are separate statements in the same transaction.
        if (breadcrumbCount > 3000)
        {
            const string sqlLessThan = """
                                       SELECT * FROM Breadcrumb WHERE Depth < 3
                                       """;

            return connection.Query<Breadcrumb>(sqlLessThan, new { }, transaction);
        }

        const string sql = """
                           SELECT * FROM Breadcrumb
                           """;

        return connection.Query<Breadcrumb>(sql, new { }, transaction);
    }
}
