/*
 * Returns the lowest and highest UrlResource Id with CrawlStatus 3 as an IdValues pair. It runs as
 * two separate scalar queries, so a caller can walk that Id range in batches.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchBrokenLinkIdsQuery : IDatabaseQuery<IdValues>
{
    #region IDatabaseQuery Impl.

    public IdValues Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Ids in the range need not all have CrawlStatus 3; only the ends are guaranteed to.
        const string statement = """
                                 SELECT MAX(Id) FROM UrlResource WHERE CrawlStatus = 3
                                 """;

        const string minIdStatement = """
                                      SELECT MIN(Id) FROM UrlResource WHERE CrawlStatus = 3
                                      """;

        return new IdValues
        {
            MaxId = connection.ExecuteScalar<int>(statement),
            MinId = connection.ExecuteScalar<int>(minIdStatement)
        };
    }

    #endregion
}
