/*
 * Returns one page of internal anchor texts, ranked by how many links use each one. Pre-3.4 crawls
 * count Link rows per LinkText entry whose href is marked internal in LinkHref. Newer crawls read
 * precomputed link counts from the AnchorText table.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class FetchInternalAnchorTextQuery: ISavedDatabaseQuery<IEnumerable<NameAndCountItem>>
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        public int PageSize { get; }
        public int PageIndex { get; }

        /// <summary>
        /// The parameterless form leaves the crawl unset, so Execute returns null instead of
        /// running a query.
        /// </summary>
        public FetchInternalAnchorTextQuery()
        {
            PageSize = 100;
            PageIndex = 1;
        }

        public FetchInternalAnchorTextQuery(WebsiteAuditCrawl websiteAuditCrawl, int pageSize, int pageIndex)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            PageSize = pageSize;
            PageIndex = pageIndex;
        }

        public IEnumerable<NameAndCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Example: PageIndex 2 with PageSize 100 gives an offset of 100, and PageIndex 1 gives
            // 0. Both branches always emit the OFFSET clause, even when it is 0.
            var offset = (PageIndex - 1) * PageSize;
            if (_websiteAuditCrawl == null) return null;
            if (_websiteAuditCrawl.IsVersionLessThan3Dot4())
            {
                return connection.Query<NameAndCountItem>(
                    $@"SELECT LinkText.Text as Name, COUNT(0) as 'Count'
                                                        FROM LinkText
                                                        LEFT JOIN Link ON Link.TextHash = LinkText.TextHash
                                                        WHERE Link.HrefHash IN (SELECT HrefHash FROM LinkHref WHERE IsInternal = 1)
                                                        GROUP BY Text
                                                        ORDER BY COUNT(0) DESC
                                                        LIMIT {PageSize} OFFSET {offset}",transaction: transaction);

            }
            return connection.Query<NameAndCountItem>(
                $@"SELECT Text as Name, Links as 'Count'
                                                        FROM AnchorText
                                                        WHERE IsInternal = 1
                                                        ORDER BY Links DESC
                                                        LIMIT {PageSize} OFFSET {offset}", transaction: transaction);
        }
    }
}
