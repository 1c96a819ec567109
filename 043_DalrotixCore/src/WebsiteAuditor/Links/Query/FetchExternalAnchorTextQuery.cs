/*
 * Returns one page of anchor texts from external links, read from the AnchorText table and ordered
 * by their Links count, highest first.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public class FetchExternalAnchorTextQuery : ISavedDatabaseQuery<IEnumerable<NameAndCountItem>>
{
	private readonly WebsiteAuditCrawl _websiteAuditCrawl;
	public int PageSize { get; }
	public int PageIndex { get; }

	/// <summary>
	/// This constructor leaves the crawl unset, so Execute returns null without running the query.
	/// </summary>
	public FetchExternalAnchorTextQuery()
	{
		PageSize = 100;
		PageIndex = 1;
	}

	public FetchExternalAnchorTextQuery(WebsiteAuditCrawl websiteAuditCrawl, int pageSize, int pageIndex)
	{
		_websiteAuditCrawl = websiteAuditCrawl;
		PageSize = pageSize;
		PageIndex = pageIndex;
	}

	public IEnumerable<NameAndCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// PageIndex is 1-based: index 3 with size 100 gives offset 200, and index 1 gives 0.
		var offset = (PageIndex - 1) * PageSize;

		if (_websiteAuditCrawl is null)
		{
			return null;
		}

		return connection.Query<NameAndCountItem>($@"SELECT Text as Name, Links as 'Count'
                                                        FROM AnchorText
                                                        WHERE IsInternal = 0
                                                        ORDER BY Links DESC
                                                        LIMIT {PageSize} OFFSET {offset}", transaction: transaction);
	}
}
