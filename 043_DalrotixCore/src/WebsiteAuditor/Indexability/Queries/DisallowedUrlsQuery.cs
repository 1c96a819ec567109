/*
 * Lists UrlResource rows of UrlType 0 whose indexable status is Disallowed, ordered by URL. Paging
 * and execution go through the base class's ExecuteAndAppendPaging helper.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries
{
    public class DisallowedUrlsQuery :
        BaseUrlResourceQuery
    {
        /// <summary>
        /// Page number and size go to the base class, which defaults to page 1 with 100 rows.
        /// </summary>
        public DisallowedUrlsQuery(long websiteAuditCrawlId, int pageNumber = 1, int pageSize = 100) :
            base(websiteAuditCrawlId, pageNumber, pageSize)
        {
        }

        public override List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // ORDER BY Url keeps pages in a fixed order from one request to the next.
            var sql = @"SELECT * 
                        FROM UrlResource 
                        WHERE UrlType = 0 AND IndexableStatus = @IndexableStatus
                        ORDER BY Url";

            return ExecuteAndAppendPaging(connection, transaction, sql, new { IndexableStatus = IndexableStatus.Disallowed });
        }
    }
}
