/*
 * Counts the anchor texts used in a single page's outgoing links, most-used first, without paging.
 * Pre-3.4 crawls store text in LinkText keyed by TextHash and group on that text, while later
 * crawls group directly on Link.AnchorText.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class FetchOutgoingAnchorTextQuery : IDatabaseQuery<IEnumerable<NameAndCountItem>>
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly long _urlHash;


        public FetchOutgoingAnchorTextQuery(WebsiteAuditCrawl websiteAuditCrawl, long urlHash)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _urlHash = urlHash;
        }

        public IEnumerable<NameAndCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            if (_websiteAuditCrawl.IsVersionLessThan3Dot4())
            {
                // Each row pairs a distinct text with the number of Link rows on the page that
                // carry it. The Count alias is quoted so it maps by name onto NameAndCountItem.
                return connection.Query<NameAndCountItem>(
                    @"SELECT LinkText.Text as Name, COUNT(0) as 'Count'
                                                        FROM LinkText
                                                        LEFT JOIN Link ON Link.TextHash = LinkText.TextHash
                                                        WHERE ParentUrlHash = @UrlHash 
                                                        GROUP BY Text
                                                        ORDER BY COUNT(0) DESC",
                    new { UrlHash = _urlHash }, transaction);
            }
            // Links with identical anchor text collapse into one row, so two links on the page
            // reading the same text produce a Count of 2.
            return connection.Query<NameAndCountItem>(@"SELECT AnchorText as Name, COUNT(0) as 'Count' 
                                                            FROM Link
                                                            WHERE ParentUrlHash = @UrlHash 
                                                            GROUP BY AnchorText 
                                                            ORDER BY COUNT(0) DESC",
                new { UrlHash = _urlHash }, transaction);
        }
    }
}
