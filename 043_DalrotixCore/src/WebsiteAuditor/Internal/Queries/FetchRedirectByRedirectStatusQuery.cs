/*
 * Fetches one page of redirect details for UrlType 0 rows that have a given RedirectStatus,
 * ordered by Url.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Internal.Queries
{
    public class FetchRedirectByRedirectStatusQuery :
        BasePagingQuery<RedirectUrlResource>
    {
        /// <summary>
        /// Status chosen at construction; the only filter besides UrlType.
        /// </summary>
        private readonly RedirectStatus _redirectStatus;

        public FetchRedirectByRedirectStatusQuery(RedirectStatus redirectStatus, int pageNumber = 1, int pageSize = 100) :
            base(pageNumber, pageSize)
        {
            _redirectStatus = redirectStatus;
        }

        public override List<RedirectUrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Columns are matched by name onto RedirectUrlResource; UrlType is not selected, so
            // that property keeps its default in these results. Unlike the Indexability queries,
            // the transaction is passed through.
            var sql = @"SELECT Url, UrlHash, HttpStatus, ParentUrl, RedirectStatus, RedirectUrl, RedirectUrlStatusCode, RedirectUrlStatusDescription, IncomingRedirectCount, RedirectPosition, RedirectUrlHash, RedirectFromUrlHash
                                 FROM UrlResource
                                 WHERE UrlType = 0 AND RedirectStatus = @RedirectStatus
                                 ORDER BY Url";

            return ExecuteAndAppendPaging(connection, transaction, sql, new { RedirectStatus = _redirectStatus });
        }
    }
}
