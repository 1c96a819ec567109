/*
 * Loads one page of links that carry a bookmark (ContainsBookmark = 1) around a given page hash,
 * in one of three modes: links a page makes to itself, links it makes to other pages, or links
 * other pages make to it. The SQL appends a mode-specific join and filter to a shared SELECT, then
 * adds grouping, a limit and an offset. Rows come back through Dapper and are sorted by Href in
 * memory.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchBookmarkLinksQuery : IDatabaseQuery<List<OutgoingLink>>
{
	private readonly BookmarkType _bookmarkType;
	private readonly long _urlHash;
	private readonly int _pageNumber;
	private readonly int _pageSize;


	public FetchBookmarkLinksQuery(WebsiteAuditCrawl websiteAuditCrawl, BookmarkType bookmarkType, long urlHash, int pageNumber = 1, int pageSize = 100)
	{
		_bookmarkType = bookmarkType;
		_urlHash = urlHash;
		_pageNumber = pageNumber;
		_pageSize = pageSize;
	}

	public List<OutgoingLink> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// The inner join to UrlResource on the target hash supplies UrlRank and drops any link
		// whose target has no UrlResource row.
		var sql = @"
                        SELECT
                        UrlResource.Id,
                        UrlResource.InternalFollowedInlinkUrlPercentile as UrlRank,
                        Link.Href,
                        Link.CrawlStatus,
                        Link.HrefHash,
                        Link.ParentUrlHash,
                        Link.AnchorText,
                        Link.Bookmark,
                        Link.BookmarkFound,
                        Link.IsRelNofollow,
                        Link.IsRobotsNofollow,
                        Link.IsNofollow,
                        Link.IsImage,
                        Link.Location,
                        Link.IsInternal,
                        Link.IsMalformed,
                        Link.HtmlNodeUrlTextHash,
                        Link.IsJavaScript,
                        Link.LinkingUrls
                        FROM Link
                        INNER JOIN UrlResource ON UrlResource.UrlHash = Link.HrefHash

                         ";

		// Self keeps only links whose UrlResourceLink row points from the page back to itself;
		// the other two modes exclude self-links and filter on the parent or on the target
		// respectively.
		if (_bookmarkType == BookmarkType.Self)
		{
			sql += " INNER JOIN UrlResourceLink ON Link.HtmlNodeUrlTextHash = UrlResourceLink.HtmlNodeUrlTextHash ";
			sql += " WHERE UrlResourceLink.ParentUrlHash = @UrlHash AND UrlResourceLink.HrefHash = @UrlHash AND UrlResource.UrlType = 0 AND Link.ContainsBookmark = 1 ";
		}
		else if (_bookmarkType == BookmarkType.Outgoing)
		{
			sql += " INNER JOIN UrlResourceLink ON Link.HtmlNodeUrlTextHash = UrlResourceLink.HtmlNodeUrlTextHash AND UrlResourceLink.HrefHash <> UrlResourceLink.ParentUrlHash ";
			sql += " WHERE UrlResourceLink.ParentUrlHash = @UrlHash AND UrlResource.UrlType = 0 AND Link.ContainsBookmark = 1 ";
		}
		else
		{
			sql += " INNER JOIN UrlResourceLink ON Link.HtmlNodeUrlTextHash = UrlResourceLink.HtmlNodeUrlTextHash AND UrlResourceLink.HrefHash <> UrlResourceLink.ParentUrlHash";
			sql += " WHERE UrlResourceLink.HrefHash = @UrlHash AND UrlResource.UrlType = 0 AND Link.ContainsBookmark = 1 ";
		}

		// The join to UrlResourceLink can give several rows per link node, so grouping on
		// HtmlNodeUrlTextHash keeps one row each before the page limit counts them.
		sql += $"GROUP BY Link.HtmlNodeUrlTextHash LIMIT {_pageSize} ";

		// Page 1 needs no offset; page 3 with size 100 skips 200 rows.
		if (_pageNumber > 1)
		{
			sql += $" OFFSET {(_pageNumber - 1) * _pageSize}";
		}

		// Sorting by Href, ignoring case, orders only the rows already picked for this page.
		return connection.Query<OutgoingLink>(sql, new { UrlHash = _urlHash }, transaction)
			.OrderBy(l => l.Href, StringComparer.OrdinalIgnoreCase).AsList();
	}
}
