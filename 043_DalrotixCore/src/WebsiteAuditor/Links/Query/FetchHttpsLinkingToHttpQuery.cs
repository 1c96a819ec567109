/*
 * Lists pages of the https protocol whose LinksToMixedProtocol flag is set, one page of them at a
 * time ordered by Id. It then runs one query per page found to attach up to five of its links with
 * IsCorrectProtocol = 0. The audit build version decides where each link's URL is read from.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchHttpsLinkingToHttpQuery : IDatabaseQuery<List<FetchHttpsLinkingToHttpQuery.LinkingUrl>>
{
	private readonly int _auditBuildVersion;
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchHttpsLinkingToHttpQuery(int auditBuildVersion, int pageNumber = 1, int pageSize = 100)
    {
		_auditBuildVersion = auditBuildVersion;
        _pageNumber = pageNumber;
		_pageSize = pageSize;
    }

    public List<LinkingUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
		var sqlUrls = $"SELECT Url, UrlHash FROM UrlResource WHERE UrlType = 0 AND Protocol = 'https' AND LinksToMixedProtocol = 1 ORDER BY Id LIMIT {_pageSize}";

		var offsetAmount = 0;

		// A page number of 0 or below yields offset 0; page 3 with size 50 yields offset 100.
		if (_pageNumber > 0)
		{
			offsetAmount = ((_pageNumber - 1) * _pageSize);
		}

		if (offsetAmount > 0)
		{
			sqlUrls += $" OFFSET {offsetAmount}";
		}

		var linkingUrls = connection.Query<LinkingUrl>(sqlUrls, transaction: transaction).AsList();

        string sqlLinks;

		// Builds before version 3 read the link's own Href; version 3 and later take the URL from
		// the UrlResource row matching HrefHash.
		if (_auditBuildVersion < 3)
		{
			sqlLinks = "SELECT Href as Url, Text as AnchorText FROM Link WHERE ParentUrlHash = @ParentUrlHash AND IsCorrectProtocol = 0 LIMIT 5";
		}
		else
		{
			// The LEFT JOIN keeps links that have no matching UrlResource row, and their Url then
			// comes back null.
			sqlLinks = "SELECT UrlResource.Url, Text as AnchorText FROM Link LEFT JOIN UrlResource ON UrlResource.UrlHash = Link.HrefHash WHERE ParentUrlHash = @ParentUrlHash AND IsCorrectProtocol = 0 LIMIT 5";
		}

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
        /// Links starts empty so each row can receive its links through AddRange.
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
