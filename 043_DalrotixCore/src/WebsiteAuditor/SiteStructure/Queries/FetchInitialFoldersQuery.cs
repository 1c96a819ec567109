/*
 * Chooses which site-structure rows to load first. The full UrlResourcePath table is returned
 * unless it has more than 3000 rows, in which case only rows with Depth below 3 are returned.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.SiteStructure.Queries;

public sealed class FetchInitialFoldersQuery : IDatabaseQuery<IEnumerable<SiteStructureItem>>
{
    public IEnumerable<SiteStructureItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var rowCount = connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM UrlResourcePath", transaction: transaction);
        // At exactly 3000 rows the whole table is returned. At 3001 rows the result is limited to
        // depths 0 to 2.
        if (rowCount > 3000)
        {
            return connection.Query<SiteStructureItem>(@"SELECT * FROM UrlResourcePath WHERE Depth < 3", transaction: transaction);
        }

        return connection.Query<SiteStructureItem>(@"SELECT * FROM UrlResourcePath", transaction: transaction);
    }
}
