/*
 * Counts the UrlResource rows whose DuplicateMetaDescriptionCount is above zero and returns the
 * count as one scalar.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateMetaDescriptionsCountQuery : IDatabaseQuery<int>
{
    public FetchDuplicateMetaDescriptionsCountQuery(long websiteAuditCrawlId)
    {
    }

    /// <summary>
    /// COUNT always yields a row, so this returns 0 rather than null when nothing matches.
    /// </summary>
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalar<int>(
            """
            SELECT COUNT(0) FROM UrlResource WHERE DuplicateMetaDescriptionCount > 0
            """, null, transaction);
    }
}
