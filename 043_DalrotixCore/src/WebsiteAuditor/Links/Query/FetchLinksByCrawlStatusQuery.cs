/*
 * Lists links that point at crawled URLs with a given crawl status. It returns one row per
 * distinct HtmlNodeUrlTextHash, with the target address, anchor text, a count and a sample of
 * linking pages. Paging applies to the target URLs, not to the result rows: LIMIT and OFFSET sit
 * inside the IN subquery that picks the targets. The closing parenthesis and GROUP BY are appended
 * after them.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class FetchLinksByCrawlStatusQuery : IDatabaseQuery<List<FetchLinksByCrawlStatusQuery.LinkStatusItem>>
    {
        private readonly CrawlStatus _crawlStatus;
        private readonly int _pageNumber;
        private readonly int _pageSize;

        /// <summary>
        /// pageNumber counts from 1, and both 0 and 1 give the first page.
        /// </summary>
        public FetchLinksByCrawlStatusQuery(
        int auditBuildVersion,
            CrawlStatus crawlStatus,
            int pageNumber, int pageSize = 100)
        {
            _crawlStatus = crawlStatus;
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public List<LinkStatusItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Urls joins the addresses of up to five linking pages into one string with
            // group_concat. The query selects Href as Url so that it maps onto the result class.
            var sql = $@"SELECT LinkHref.Href as Url, LinkText.Text as AnchorText,COUNT(0) as Count,(SELECT(SELECT group_concat(Url) FROM (
                                       SELECT ur.Url
                                       FROM UrlResource ur
                                       WHERE ur.UrlHash IN (SELECT ParentUrlHash FROM Link l1 WHERE l1.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash LIMIT 5)))) as Urls
                            FROM Link l
                            LEFT JOIN LinkText ON l.TextHash = LinkText.TextHash
                            LEFT JOIN LinkHref ON LinkHref.HrefHash = l.HrefHash
                            WHERE l.HrefHash IN (SELECT u.UrlHash
                            FROM UrlResource u
                            WHERE u.UrlType IN (0,2) AND CrawlStatus = @CrawlStatus
                            ORDER BY u.Url
                            LIMIT {_pageSize}";

            // Example: page 3 with size 100 gives offset 200. Any page of 1 or less gives 0, and
            // then no OFFSET clause is added.
            int offset = 0;
            if (_pageNumber > 0)
            {
                offset = (_pageNumber - 1) * _pageSize;
            }
            if (offset > 0)
            {
                sql += $" OFFSET {offset}";
            }
            // This closes the target subquery, so it must come after the OFFSET. Count is then the
            // number of links sharing each HtmlNodeUrlTextHash.
            sql += " ) GROUP BY l.HtmlNodeUrlTextHash";
            return connection.Query<LinkStatusItem>(
                sql
                ,
                    new { CrawlStatus = _crawlStatus },
                    transaction).ToList();
        }

        /// <summary>
        /// Holds one grouped row, filled by column alias. Urls holds the comma-joined addresses of
        /// up to five linking pages.
        /// </summary>
        public class LinkStatusItem
        {
            public string Url { get; set; }
            public string AnchorText { get; set; }
            public string Urls { get; set; }
            public long Count { get; set; }
        }
    }
}
