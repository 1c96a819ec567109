/*
 * Returns one page of internal UrlResource rows at a given depth that have at least one internal
 * follow inlink or followed inlink URL. Rows are ordered by those two counts, highest first. Page
 * size and page number default to 100 and 1.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchInternalLinkedUrlsByDepthQuery : IDatabaseQuery<List<UrlResource>>
{
    private readonly int _depth;
    private readonly int _pageNumber;
    private readonly int _pageSize;
    
    public FetchInternalLinkedUrlsByDepthQuery(int depth, int pageNumber = 1, int pageSize = 100)
    {
        _depth = depth;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    #region IDatabaseQuery Impl.
    
    public List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Pages are one-based. Page 1, or any value of 1 or less, adds no OFFSET. Page 3 with size
        // 100 gives OFFSET 200.
        var offsetStatement = string.Empty;
            
        if (_pageNumber > 1)
        {
            var pageOffset = (_pageNumber - 1) * _pageSize;

            offsetStatement = $"OFFSET {pageOffset}";
        }
            
        // LIMIT and OFFSET are formatted from integers, while depth and URL type are bound as
        // parameters. Dapper sends the UrlType enum as its underlying integer.
        var statement = $"""
                         SELECT *
                         FROM UrlResource
                         WHERE UrlType = @UrlType AND Depth = @Depth AND (InternalFollowInlinkCount > 0 OR InternalFollowedInlinkUrlCount > 0)
                         ORDER BY InternalFollowInlinkCount DESC, InternalFollowedInlinkUrlCount DESC
                         LIMIT {_pageSize}
                         {offsetStatement}
                         """;
        
        return connection.Query<UrlResource>(statement, new { Depth = _depth, UrlType = UrlType.Internal }).AsList();
    }
    
    #endregion
}
