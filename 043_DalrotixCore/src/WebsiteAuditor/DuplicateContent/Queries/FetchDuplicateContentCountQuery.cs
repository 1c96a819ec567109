/*
 * Returns how many UrlResource rows have a DuplicateContentCount above zero, counted over the
 * whole table with no template, segment or status filter, read as a single scalar.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateContentCountQuery : IDatabaseQuery<int>
{
    public FetchDuplicateContentCountQuery(long websiteAuditCrawlId)
    {
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var qry = "SELECT COUNT(0) FROM UrlResource WHERE DuplicateContentCount > 0";

        return connection.ExecuteScalar<int>(qry, null, transaction);
    }
}
