/*
 * Lists folder and file-name pairs shared by more than one UrlResource row of UrlType 0,
 * ContentType 1 and IsPaginated 0, most repeated first, one page at a time.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Internal.Queries
{
    public class FilePathsQuery : BasePagingQuery<FilePathsQuery.FilePathItem>
    {
        public FilePathsQuery(long websiteAuditCrawlId, int pageNumber = 1, int pageSize = 100) :
            base(pageNumber, pageSize)
        {
        }

        public override List<FilePathItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // COUNT(0) counts rows per pair, so e.g. three rows with the same UrlPath and UrlFile
            // give Urls = 3; ties fall back to Folder, then File order.
            var sql = @"SELECT UrlPath as Folder, UrlFile as File, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE UrlType = 0 AND ContentType = 1 AND IsPaginated = 0
                        GROUP BY UrlPath, UrlFile
                        HAVING COUNT(0) > 1
                        ORDER BY COUNT(0) DESC, UrlPath, UrlFile";

            return ExecuteAndAppendPaging(connection, transaction, sql, new { });
        }

        public class FilePathItem
        {
            public string Folder { get; set; }
            public string File { get; set; }
            public int Urls { get; set; }
        }
    }
}
