/*
 * Counts, for one target hash, how many Link rows point at it under each distinct AnchorText, most
 * frequent first. No page limit applies, so every distinct text is returned.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchIncomingAnchorTextQuery : IDatabaseQuery<IEnumerable<NameAndCountItem>>
{
	private readonly long _urlHash;

	public FetchIncomingAnchorTextQuery(WebsiteAuditCrawl websiteAuditCrawl, long urlHash)
	{
		_urlHash = urlHash;
	}

	public IEnumerable<NameAndCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Only HrefHash filters the rows, so links from every source page are counted, internal or
		// not.
		return connection.Query<NameAndCountItem>(@"SELECT AnchorText as Name, COUNT(0) as 'Count' 
                                                            FROM Link 
                                                            WHERE HrefHash = @UrlHash 
                                                            GROUP BY AnchorText
                                                            ORDER BY COUNT(0) DESC", new { UrlHash = _urlHash }, transaction);
	}
}
