/*
 * Returns one page of the links on a given page that are flagged IsVulnerable, as href and text
 * pairs. The href and text come from LinkHref and LinkText through LEFT JOINs on their hashes, so
 * a link missing from either table still appears with a null value.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class FetchTabnappingLinksByUrlHashQuery : IDatabaseQuery<IEnumerable<FetchTabnappingLinksByUrlHashQuery.TabnappingLink>>
    {
        private readonly long _urlHash;
        private readonly int _pageNumber;
        private readonly int _pageSize;


        public FetchTabnappingLinksByUrlHashQuery(
            WebsiteAuditCrawl websiteAuditCrawl, long urlHash, int pageNumber = 0, int pageSize = 50)
        {
            _urlHash = urlHash;
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public IEnumerable<TabnappingLink> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            string sql =
                $@"SELECT LinkHref.Href as Url, LinkText.Text 
                        FROM Link 
                        LEFT JOIN LinkHref ON LinkHref.HrefHash = Link.HrefHash 
                        LEFT JOIN LinkText ON Link.TextHash = LinkText.TextHash
                        WHERE Link.ParentUrlHash = @UrlHash AND Link.IsVulnerable = 1 LIMIT {_pageSize}";
            int offset = 0;
            // pageNumber 0 (the default) and 1 both give offset 0 and no OFFSET clause. Page 3
            // with a page size of 50 gives OFFSET 100.
            if (_pageNumber > 0)
            {
                offset = (_pageNumber - 1) * _pageSize;
            }

            if (offset > 0)
            {
                sql += $" OFFSET {offset}";
            }
            return connection.Query<TabnappingLink>(
                sql
                , new { UrlHash = _urlHash });
        }
        /// <summary>
        /// Dapper fills Url from the aliased LinkHref.Href column and Text from LinkText, matching
        /// by column name.
        /// </summary>
        public class TabnappingLink
        {
            public string Url { get; set; }

            public string Text { get; set; }
        }
    }
}
