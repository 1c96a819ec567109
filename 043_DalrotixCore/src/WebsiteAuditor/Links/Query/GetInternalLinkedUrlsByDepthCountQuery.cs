/*
 * Counts UrlResource rows with UrlType 0 at a given depth. It uses no inlink filter, so it can
 * exceed the rows the paged by-depth fetch returns.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class GetInternalLinkedUrlsByDepthCountQuery : IDatabaseQuery<long>
{
    private readonly long _websiteAuditCrawlId;
    private readonly int _depth;

    public GetInternalLinkedUrlsByDepthCountQuery(long websiteAuditCrawlId, int depth)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _depth = depth;
    }

    #region IDatabaseQuery Impl.

    public long Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Only Depth is bound as a parameter; the URL type is written into the SQL as 0.
        var statement = $"""
                         SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND Depth = @Depth
                         """;

        return connection.ExecuteScalar<long>(statement, new {Depth = _depth}, transaction);
    }

    #endregion
}
