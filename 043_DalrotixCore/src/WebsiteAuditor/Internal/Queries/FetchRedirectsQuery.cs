/*
 * Fetches one page of redirect details for rows with CrawlStatus 2 and no RedirectFromUrlHash,
 * leaving out redirect loops, ordered by Url.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Internal.Queries
{
    public class FetchRedirectsQuery :
        BasePagingQuery<RedirectUrlResource>
    {
        public FetchRedirectsQuery(int pageNumber = 1, int pageSize = 100) :
            base(pageNumber, pageSize)
        {
        }

        public override List<RedirectUrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // There is no UrlType filter here, so UrlType is selected to tell rows apart; rows
            // with a NULL RedirectStatus also drop out, since <> against NULL is never true in
            // SQL.
            var sql = @"SELECT Url, UrlType, UrlHash, HttpStatus, ParentUrl, RedirectStatus, RedirectUrl, RedirectUrlStatusCode, RedirectUrlStatusDescription, IncomingRedirectCount, RedirectPosition, RedirectUrlHash, RedirectFromUrlHash
                                 FROM UrlResource
                                 WHERE CrawlStatus = 2 AND RedirectFromUrlHash IS NULL AND RedirectStatus <> @RedirectStatus
                                 ORDER BY Url";

            return ExecuteAndAppendPaging(connection, transaction, sql, new { RedirectStatus = RedirectStatus.RedirectLoop });
        }
    }
}
