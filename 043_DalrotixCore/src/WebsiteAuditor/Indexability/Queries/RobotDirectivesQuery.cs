/*
 * Lists URL resources with UrlType 0 whose IndexableStatus is one of six noindex or nofollow
 * statuses, canonicalized ones included, sorted by Url. The SQL and an anonymous parameter object
 * go to the inherited ExecuteAndAppendPaging, along with the page number and size given to the
 * constructor (page 1 and 100 rows by default).
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class RobotDirectivesQuery : BaseUrlResourceQuery
{
    public RobotDirectivesQuery(
        long websiteAuditCrawlId,
        int pageNumber = 1,
        int pageSize = 100)
        : base(websiteAuditCrawlId, pageNumber, pageSize)
    {
    }

    public override List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper expands this array for the IN @IndexableStatuses clause into one parameter per
        // element.
        IndexableStatus[] statuses =
        {
            IndexableStatus.Noindex,
            IndexableStatus.Nofollow,
            IndexableStatus.NoindexNofollow,
            IndexableStatus.CanonicalizedNofollow,
            IndexableStatus.CanonicalizedNoindex,
            IndexableStatus.CanonicalizedNoindexNofollow
        };

        var sql = @"SELECT * 
                        FROM UrlResource 
                        WHERE UrlType = 0 AND IndexableStatus IN @IndexableStatuses
                        ORDER BY Url";

        return this.ExecuteAndAppendPaging(
            connection,
            transaction,
            sql,
            new
            {
                WebsiteAuditCrawlId = WebsiteAuditCrawlId,
                IndexableStatuses = statuses
            });
    }
}
