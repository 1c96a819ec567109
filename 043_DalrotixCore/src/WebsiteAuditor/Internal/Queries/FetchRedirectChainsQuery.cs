/*
 * Pages through the RedirectChain values of UrlType 0 resources whose CrawlStatus is not 2,
 * ordered by Url, using the BasePagingQuery paging helper.
 */
using System.Collections.Generic;
using System.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Internal.Queries;

/// <summary>
/// Get all redirect chains in an audit with optional paging
/// </summary>
public class FetchRedirectChainsQuery : BasePagingQuery<RedirectChainItem>
{
    /// <summary>
    /// Defaults are page 1 with 100 rows; both values go to the base class.
    /// </summary>
    public FetchRedirectChainsQuery(int pageNumber = 1, int pageSize = 100) : base(pageNumber, pageSize)
    {
    }

    public override List<RedirectChainItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Only RedirectChain is selected, so Url and HttpStatus on each item keep their default
        // values.
        var sql = @"SELECT RedirectChain
                                 FROM UrlResource
                                 WHERE UrlType = 0 AND CrawlStatus <> 2 AND (RedirectChain IS NOT NULL OR RedirectChain <> '')
                                 ORDER BY Url";

        return ExecuteAndAppendPaging(connection, transaction, sql, new {});
    }
}
