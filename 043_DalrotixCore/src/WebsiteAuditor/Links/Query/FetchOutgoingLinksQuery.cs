/*
 * Pages through the links found on one page and returns OutgoingLink rows, adding the target's
 * crawl data where the target was crawled. Execute chooses between two query builders by the
 * crawl's DoCompressedLinkAnalysis setting. The optional external flag filters by IsInternal in
 * both: true keeps external links (IsInternal = 0), false keeps internal ones, and null keeps
 * both. Both page with a LIMIT from the page size and an OFFSET of (page - 1) times the size,
 * added only past the first page.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    //Fetch Outgoing Links
    public sealed class FetchOutgoingLinksQuery : IDatabaseQuery<List<OutgoingLink>>
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        /// <summary>
        /// Has three states: true for external links only, false for internal links only, null for
        /// no filter.
        /// </summary>
        private readonly bool? _external;
        private readonly long _urlHash;
        private readonly int _pageNumber;
        private readonly int _pageSize;


        /// <summary>
        /// Page numbers count from 1, and 1 or less yields the first page.
        /// </summary>
        public FetchOutgoingLinksQuery(WebsiteAuditCrawl websiteAuditCrawl, long urlHash, bool? external = null, int pageNumber = 1, int pageSize = 100)
        {
            _websiteAuditCrawl = websiteAuditCrawl;

            _external = external;
            _urlHash = urlHash;
            _pageNumber = pageNumber;
            _pageSize = pageSize;

        }

        public List<OutgoingLink> Execute(IDbConnection connection, IDbTransaction transaction)
        {

            if (_websiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
            {
                return CompressedLinks(connection, transaction);
            }

            return NonCompressedLinks(connection, transaction);

        }
        /// <summary>
        /// Reads compressed link data. UrlResourceLink rows for the page are joined to Link by
        /// HtmlNodeUrlTextHash and grouped to one row per hash. The rows are paged, and only then
        /// joined to UrlResource for target data.
        /// </summary>
        private List<OutgoingLink> CompressedLinks(IDbConnection connection, IDbTransaction transaction)
        {
            // Example: page 4 with size 100 gives offset 300, and page 1 or less gives 0.
            var offset = _pageNumber > 1 ? (_pageNumber - 1) * _pageSize : 0;
            // A null _external applies no internal or external filter, so both kinds are returned.
            var internalFilter = _external.HasValue ? $"AND Link.IsInternal = {(_external.Value ? 0 : 1)}" : string.Empty;
            // The internal filter goes into the join condition rather than WHERE, and rows whose
            // href is the page itself are dropped. Paging inside the subquery limits the
            // UrlResource join to one page of rows. The CASE columns give 0 where the target has
            // no UrlResource row, and UrlRank and OutgoingUrlRank both carry the target's
            // percentile.
            var sql = $@"SELECT
CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.Id END,
CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.Id END as UrlId,
CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.InternalFollowedInlinkUrlPercentile END as UrlRank,
CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.InternalFollowedInlinkUrlPercentile END as OutgoingUrlRank,
CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.HttpStatus END as HttpStatus,
deduped.*
FROM (
    SELECT
        Link.Href, Link.CrawlStatus, Link.HrefHash, Link.ParentUrlHash,
        Link.AnchorText, Link.IsRelNofollow, Link.IsRobotsNofollow, Link.IsNofollow,
        Link.IsImage, Link.Location, Link.IsInternal, Link.IsMalformed,
        Link.HtmlNodeUrlTextHash, Link.IsJavaScript, Link.LinkingUrls
    FROM UrlResourceLink
    CROSS JOIN Link ON Link.HtmlNodeUrlTextHash = UrlResourceLink.HtmlNodeUrlTextHash
        {internalFilter}
    WHERE UrlResourceLink.ParentUrlHash = @UrlHash
        AND UrlResourceLink.HrefHash <> @UrlHash
    GROUP BY Link.HtmlNodeUrlTextHash
    ORDER BY Link.Href, Link.HtmlNodeUrlTextHash
    LIMIT {_pageSize} OFFSET {offset}
) deduped
LEFT JOIN UrlResource ON UrlResource.UrlHash = deduped.HrefHash";



            // Rows are ordered by Href in the subquery before LIMIT and OFFSET, so pages are cut
            // from one consistent order.
            return connection.Query<OutgoingLink>(
                sql
                , new { UrlHash = _urlHash }, transaction)
                .OrderBy(l => l.Href, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Reads the per-link tables. Rows without a matching UrlResource get 0 for numeric fields
        /// and 'No Data' for status description and exception.
        /// </summary>
        private List<OutgoingLink> NonCompressedLinks(IDbConnection connection, IDbTransaction transaction)
        {
            string sql = string.Empty;

            // Pre-3.4 crawls keep href and text in LinkHref and LinkText, so both tables are
            // joined and the internal flag comes from LinkHref. Location is derived: 0 for links
            // in content, 3 otherwise.
            if (_websiteAuditCrawl.IsVersionLessThan3Dot4())
            {
                sql = @"SELECT Link.UrlHash, Link.ParentUrlHash,
                        LinkText.Text, Link.IsRelNofollow, Link.IsRobotsNofollow, Link.IsNofollow,
                        Link.IsImage,Link.IsInternal, Link.IsMalformed,
                        LinkHref.Href,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.Id END as UrlId,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.ContentType END as ContentType,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.HttpStatus END as HttpStatus,
                        CASE WHEN UrlResource.Id IS NULL THEN 'No Data' ELSE UrlResource.HttpStatusDescription END as HttpStatusDescription,
                        CASE WHEN UrlResource.Id IS NULL THEN 'No Data' ELSE UrlResource.HttpException END as HttpException,
                        CASE WHEN Link.InContent = 1 then 0 ELSE 3 END as Location
                        FROM Link
                        LEFT JOIN LinkText ON LinkText.TextHash = Link.TextHash
                        LEFT JOIN LinkHref ON LinkHref.HrefHash = Link.HrefHash
                        LEFT JOIN UrlResource ON UrlResource.UrlHash = Link.HrefHash
                        WHERE Link.ParentUrlHash = @UrlHash";
                // A null _external applies no filter, so both kinds of link are returned.
                if (_external == true)
                {
                    sql += " AND LinkHref.IsInternal = 0 ";
                }
                else if (_external == false)
                {
                    sql += " AND LinkHref.IsInternal = 1 ";
                }
            }
            else
            {
                // From version 3.4 on, Link carries Href, AnchorText, Location and IsInternal
                // itself. Each row also reports IsJavaScript and the target's rank.
                sql = @"SELECT Link.HrefHash, Link.ParentUrlHash,
                        Link.AnchorText, Link.IsRelNofollow, Link.IsRobotsNofollow, Link.IsNofollow,
                        Link.IsImage, Link.Location, Link.IsInternal, Link.IsMalformed,
                        Link.Href,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.InternalFollowedInlinkUrlPercentile END as UrlRank,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.InternalFollowedInlinkUrlPercentile END as OutgoingUrlRank,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.Id END as UrlId,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.ContentType END as ContentType,
                        CASE WHEN UrlResource.Id IS NULL THEN 0 ELSE UrlResource.HttpStatus END as HttpStatus,
                        CASE WHEN UrlResource.Id IS NULL THEN 'No Data' ELSE UrlResource.HttpStatusDescription END as HttpStatusDescription,
                        CASE WHEN UrlResource.Id IS NULL THEN 'No Data' ELSE UrlResource.HttpException END as HttpException,
                        Link.IsJavaScript
                        FROM Link
                        LEFT JOIN UrlResource ON UrlResource.UrlHash = Link.HrefHash
                        WHERE Link.ParentUrlHash = @UrlHash";
                // Uses the same mapping as the other branch: true keeps IsInternal = 0 and false
                // keeps IsInternal = 1.
                if (_external == true)
                {
                    sql += " AND Link.IsInternal = 0 ";
                }
                else if (_external == false)
                {
                    sql += " AND Link.IsInternal = 1 ";
                }

            }

            // Grouping by Href and anchor text collapses duplicate links that share a target and
            // text. In the pre-3.4 branch, the LinkHref and LinkText columns are used instead.
            var groupColumns = _websiteAuditCrawl.IsVersionLessThan3Dot4() ? "LinkHref.Href, LinkText.Text" : "Link.Href, Link.AnchorText";
            // The version check repeats the one above, so the grouping names only tables that
            // branch joined. Ordering by the grouping columns gives every page the same fixed
            // order.
            sql += $" GROUP BY {groupColumns} ORDER BY {groupColumns} LIMIT {_pageSize} ";

            // Example: page 2 with size 100 appends OFFSET 100.
            if (_pageNumber > 1)
                sql += $" OFFSET {(_pageNumber - 1) * _pageSize}";

            return connection.Query<OutgoingLink>(
                sql
                , new { UrlHash = _urlHash }, transaction).ToList();
        }
    }
}
