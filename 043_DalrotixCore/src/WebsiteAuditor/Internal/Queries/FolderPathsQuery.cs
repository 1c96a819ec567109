/*
 * Lists folders that hold more than one non-paginated UrlResource row of UrlType 0 and ContentType
 * 1, with counts of all URLs beneath each folder split by pagination.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.Internal.Queries.FilePathsQuery;

namespace Dalrotix.Core.WebsiteAuditor.Internal.Queries
{
    public class FolderPathsQuery : BasePagingQuery<FolderPathsQuery.FolderItem>
    {
        public FolderPathsQuery(long websiteAuditCrawlId, int pageNumber = 1, int pageSize = 100) :
            base(pageNumber, pageSize)
        {
        }

        public override List<FolderItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The subqueries match by path prefix via LIKE with the folder plus '%', so they count
            // rows in nested folders too, and they skip the ContentType filter; e.g. folder /blog/
            // also counts /blog/2020/ rows. Rows with a NULL IsPaginated count as not paginated.
            var sql = @"SELECT u.UrlPath as Folder, 
                        (SELECT COUNT(0) FROM UrlResource ur WHERE ur.UrlType = 0 AND (ur.IsPaginated = 0 OR ur.IsPaginated IS NULL) AND ur.UrlPath LIKE u.UrlPath || '%') as Urls,
                        (SELECT COUNT(0) FROM UrlResource ur WHERE ur.UrlType = 0 AND ur.IsPaginated = 1 AND ur.UrlPath LIKE u.UrlPath || '%') as PaginatedUrls
                        FROM UrlResource u
                        WHERE u.UrlType = 0 AND u.ContentType = 1 AND u.IsPaginated = 0
                        GROUP BY u.UrlPath
                        HAVING COUNT(0) > 1
                        ORDER BY COUNT(0) DESC";

            return ExecuteAndAppendPaging(connection, transaction, sql, new { });
        }

        public class FolderItem
        {
            public string Folder { get; set; }
            public int Urls { get; set; }
            public int PaginatedUrls { get; set; }
        }
    }
}
