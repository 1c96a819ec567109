/*
 * Pages through the links that point at one URL in a crawl's link data and returns them as
 * IncomingLink rows. Execute picks a query by the crawl's DoCompressedLinkAnalysis setting.
 * CompressedLinks joins Link to UrlResourceLink, while NonCompressedLinks builds one of two SQL
 * forms depending on whether the crawl predates version 3.4. Both append a LIMIT from the page
 * size and add an OFFSET only for pages past the first. Both run on the caller's connection and
 * transaction.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    //Fetch Incoming Links
    public sealed class FetchIncomingLinksQuery : IDatabaseQuery<List<IncomingLink>>
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly long _urlHash;
        private readonly int _pageNumber;
        private readonly int _pageSize;


        /// <summary>
        /// Page numbers count from 1. A page number of 1 or less yields the first page, because no
        /// OFFSET is added for it.
        /// </summary>
        public FetchIncomingLinksQuery(WebsiteAuditCrawl websiteAuditCrawl, long urlHash, int pageNumber = 1, int pageSize = 100)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _urlHash = urlHash;
            _pageNumber = pageNumber;
            _pageSize = pageSize;

        }

        public List<IncomingLink> Execute(IDbConnection connection, IDbTransaction transaction)
        {

            if (_websiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
            {
                return CompressedLinks(connection, transaction);
            }
            return NonCompressedLinks(connection, transaction);
        }


        public List<IncomingLink> NonCompressedLinks(IDbConnection connection, IDbTransaction transaction)
        {
            var pre34 = _websiteAuditCrawl.IsVersionLessThan3Dot4();
            string sql = string.Empty;

            if (pre34)
            {
                // Older crawls find incoming links by Link.UrlHash and take anchor text from
                // LinkText. Location is derived: 0 for links in content and 3 for all others.
                // Grouping by page URL and text keeps one row per linking page and text.
                sql = $@"SELECT UrlResource.Id, UrlResource.Url as Href, LinkText.Text,
                         Link.IsNofollow, Link.IsRelNofollow, Link.IsRobotsNofollow, Link.IsImage,
                         CASE WHEN Link.InContent = 1 then 0 ELSE 3 END as Location
                         FROM Link
                         LEFT JOIN UrlResource ON UrlResource.UrlHash = Link.ParentUrlHash
                         LEFT JOIN LinkText ON LinkText.TextHash = Link.TextHash
                         WHERE Link.UrlHash = @UrlHash
                         GROUP BY UrlResource.Url, LinkText.Text
                         ORDER BY UrlResource.Url LIMIT {_pageSize} ";
            }
            else
            {

                // Newer crawls match on Link.hrefHash and read anchor text and Location directly
                // from Link. Grouping by URL alone keeps one row per linking page, and UrlRank is
                // that linking page's percentile.
                sql = $@"SELECT UrlResource.Id, UrlResource.Url as Href, UrlResource.InternalFollowedInlinkUrlPercentile as UrlRank, Link.AnchorText, Link.IsJavaScript,
                         Link.IsNofollow, Link.IsRelNofollow, Link.IsRobotsNofollow, Link.IsImage , Link.Location, Link.IsJavaScript
                         FROM Link
                         LEFT JOIN UrlResource ON UrlResource.UrlHash = Link.ParentUrlHash
                         WHERE Link.hrefHash = @UrlHash
                         GROUP BY UrlResource.Url
                         ORDER BY UrlResource.Url LIMIT {_pageSize} ";
            }

            // Example: page 3 with page size 100 appends OFFSET 200, skipping the first two pages.
            if (_pageNumber > 1)
                sql += $" OFFSET {(_pageNumber - 1) * _pageSize}";

            return connection.Query<IncomingLink>(
                sql
                , new { UrlHash = _urlHash }, transaction).ToList();
        }

        public List<IncomingLink> CompressedLinks(IDbConnection connection, IDbTransaction transaction)
        {
            // Self-links are dropped in two ways: rows whose href equals their parent, and rows
            // whose parent is the requested URL. DISTINCT removes duplicate join rows. RowNumber
            // is a constant 0, and UrlRank is the requested URL's own percentile, so it is the
            // same on every row.
            var sql = $@"SELECT DISTINCT 0 as RowNumber,
                        (SELECT InternalFollowedInlinkUrlPercentile FROM UrlResource WHERE UrlHash = l3.HrefHash LIMIT 1) as UrlRank,
                        l3.HtmlNodeUrlTextHash, l3.LinkingUrls, l.ParentUrlHash, l3.HrefHash, ur.Url as Href, l3.AnchorText, l3.Location, l3.IsNofollow,l3.IsImage,l3.IsJavaScript,l3.IsInternal,l3.IsMalformed,l3.IsSponsored,l3.IsUgc
                        FROM Link l3
                        INNER JOIN UrlResourceLink l ON l3.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash  AND l.HrefHash <> l.ParentUrlHash
                        INNER JOIN UrlResource ur ON ur.UrlHash = l.ParentUrlHash
                        WHERE L3.HrefHash = @UrlHash AND L.ParentUrlHash <> @UrlHash
                        ";

            // Rows are ordered by Href in the query before LIMIT and OFFSET, so pages are cut
            // from one consistent order.
            sql += $" ORDER BY ur.Url, l3.HtmlNodeUrlTextHash LIMIT {_pageSize} ";

            if (_pageNumber > 1)
                sql += $" OFFSET {(_pageNumber - 1) * _pageSize}";

            // The 10-second command timeout bounds this join. The ordinal sort after the query
            // reorders only the rows of this page.
            return connection.Query<IncomingLink>(sql, new { UrlHash = _urlHash }, transaction, commandTimeout: 10)
                .OrderBy(l => l.Href, StringComparer.Ordinal)
                .ToList();
        }
    }
}
