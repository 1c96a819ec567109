/*
 * Lists the anchor texts used by links pointing at one URL hash, with how many Link rows carry
 * each, most frequent first.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchIncomingBookmarkLinksQuery : IDatabaseQuery<IEnumerable<NameAndCountItem>>
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly long _urlHash;

    public FetchIncomingBookmarkLinksQuery(WebsiteAuditCrawl websiteAuditCrawl, long urlHash)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _urlHash = urlHash;
    }
    
    #region IDatabaseQuery Impl.

    public IEnumerable<NameAndCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Three links to the hash with text "Home" and one with "About" give (Home, 3), (About,
        // 1). Links with null AnchorText form one group. The aliases Name and Count are what
        // Dapper maps onto NameAndCountItem.
        const string statement = """
                                 SELECT AnchorText as Name, COUNT(0) as 'Count' 
                                                             FROM Link 
                                                             WHERE HrefHash = @UrlHash 
                                                             GROUP BY AnchorText
                                                             ORDER BY COUNT(0) DESC
                                 """;

        // The hash passed at construction is bound as @UrlHash inside the caller's transaction.
        return connection.Query<NameAndCountItem>(statement, new {UrlHash = _urlHash}, transaction);
    }

    #endregion
}
