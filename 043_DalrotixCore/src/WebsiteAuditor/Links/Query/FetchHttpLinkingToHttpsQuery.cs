/*
 * Lists pages of the http protocol whose LinksToMixedProtocol flag is set, one page of them at a
 * time ordered by Id. It then runs one more query for each page found to attach up to five of its
 * links with IsCorrectProtocol = 0. The nested records carry these rows.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchHttpLinkingToHttpsQuery : IDatabaseQuery<List<FetchHttpLinkingToHttpsQuery.LinkingUrl>>
{
    private readonly int _pageNumber;
	private readonly int _pageSize;

    public FetchHttpLinkingToHttpsQuery(int pageNumber = 1, int pageSize = 100)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

	public List<LinkingUrl> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var sqlUrls = $"SELECT Url, UrlHash FROM UrlResource WHERE UrlType = 0 AND Protocol = 'http' AND LinksToMixedProtocol = 1 ORDER BY Id LIMIT {_pageSize}";

        var offsetAmount = 0;

        // A page number of 0 or below leaves the offset at 0, giving the first page; page 2 with
        // size 100 gives offset 100.
        if (_pageNumber > 0)
        {
            offsetAmount = ((_pageNumber - 1) * _pageSize);
        }

        if (offsetAmount > 0)
        {
            sqlUrls += $" OFFSET {offsetAmount}";
        }

        var linkingUrls = connection.Query<LinkingUrl>(sqlUrls, transaction: transaction).AsList();

        // With no ORDER BY, which five links come back is left to the database.
        const string sqlLinks = "SELECT Href as Url, Text as AnchorText FROM Link WHERE ParentUrlHash = @ParentUrlHash AND IsCorrectProtocol = 0 LIMIT 5";

		foreach (var linkingUrl in linkingUrls)
		{
			var linkItems = connection.Query<LinkItem>(sqlLinks, new { ParentUrlHash = linkingUrl.UrlHash }, transaction);

			linkingUrl.Links.AddRange(linkItems);
		}

		return linkingUrls;
	}

	public sealed record LinkingUrl
	{
		public string Url { get; set; }

		[JsonConverter(typeof(LongToStringConverter))]
		public long UrlHash { get; set; }

        public List<LinkItem> Links { get; set; }

        /// <summary>
        /// Links starts empty so AddRange in Execute has a list to fill for every row.
        /// </summary>
        public LinkingUrl()
        {
            Links = [];
        }
	}

	public sealed record LinkItem
	{
		public string Url { get; set; }

		public string AnchorText { get; set; }
	}
}
