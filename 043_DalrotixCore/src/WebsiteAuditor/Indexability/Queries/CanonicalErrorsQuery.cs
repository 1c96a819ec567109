/*
 * Lists UrlResource rows whose indexable status is any canonicalized variant and whose canonical
 * status is one of five listed values, sorted by URL. The base class takes the crawl id and paging
 * values, and ExecuteAndAppendPaging runs the SQL with them.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries
{
    public class CanonicalErrorsQuery :
        BaseUrlResourceQuery
    {
        /// <summary>
        /// With no paging arguments, the query asks for page 1 with 100 rows.
        /// </summary>
        public CanonicalErrorsQuery(long websiteAuditCrawlId, int pageNumber = 1, int pageSize = 100) :
            base(websiteAuditCrawlId, pageNumber, pageSize)
        {
        }

        public override List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Dapper expands each array into the matching IN list, so a row must match both sets.
            var indexableStatus = new[] { IndexableStatus.Canonicalized, IndexableStatus.CanonicalizedNofollow, IndexableStatus.CanonicalizedNoindex, IndexableStatus.CanonicalizedNoindexNofollow };
            var canonicalStatuses = new[] { CanonicalStatus.MalformedURL, CanonicalStatus.ToExternalURL, CanonicalStatus.ToInternalURL, CanonicalStatus.ToHTTP, CanonicalStatus.ToHTTPS };

            var sql = @"SELECT * 
                        FROM UrlResource 
                        WHERE UrlType = 0 AND IndexableStatus IN @IndexableStatuses AND CanonicalStatus IN @CanonicalStatuses
                        ORDER BY Url";

            // The SQL itself has no paging clause, so ExecuteAndAppendPaging adds it.
            return ExecuteAndAppendPaging(connection, transaction, sql, new { IndexableStatuses = indexableStatus, CanonicalStatuses = canonicalStatuses });
        }
    }
}
