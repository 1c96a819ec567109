/*
 * Pages through groups of URL resources that share a body-text hash, with one representative row
 * per group, then fills each group with its other URLs. Execute first reads a page of groups along
 * with their counts. It then runs a second query over just those hashes, groups the rows by hash
 * and attaches each list to the matching page entry. An empty page returns before the second query
 * runs.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateContentQuery : IDatabaseQuery<List<FetchDuplicateContentQuery.Duplicate>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    internal FetchDuplicateContentQuery(long websiteAuditCrawlId, int pageNumber, int pageSize)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<Duplicate> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Pages are 1-based: page 3 with size 20 skips 40 groups, while page 1 skips none.
        var outset = (_pageNumber - 1) * _pageSize;
        // Only hashes found on more than one flagged resource form a group, and ordering by hash
        // keeps LIMIT/OFFSET pages stable between calls.
        var list = connection.Query<Duplicate>($@"
                SELECT Id, Url, BodyTextHash as HtmlTextHash, COUNT(0) as NumberOfDuplicates, Hreflang
                FROM UrlResource
                WHERE DuplicateContentCount > 0
                GROUP BY BodyTextHash
                HAVING COUNT(0) > 1
                ORDER BY BodyTextHash
                LIMIT {_pageSize}
                OFFSET {outset}", transaction: transaction).AsList();

        if (list is null || list.Count == 0)
        {
            // Returning here skips the second query, which would have no hashes to look up.
            return list ?? [];
        }

        // The SQL expects @Hashes and @ExcludeIds, and the call passes the page rows with
        // selectors for HtmlTextHash and Id, so the page rows' own Ids are left out of the URL
        // lists.
        var duplicateUrlHashesGroups = DuplicateGroupUrls
            .Query<Duplicate, DuplicateUrlWithHash>(connection, transaction, @"
                SELECT BodyTextHash, Id, Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, Hreflang
                FROM UrlResource
                WHERE BodyTextHash IN @Hashes AND DuplicateContentCount > 0 AND Id NOT IN @ExcludeIds
                ORDER BY BodyTextHash, URL", list, d => d.HtmlTextHash, d => d.Id)
            .GroupBy(d => d.BodyTextHash)
            .ToDictionary(g => g.Key,
                g => g.Select(d => new DuplicateUrl
                    {
                        Id = d.Id,
                        Url = d.Url,
                        ContainPaginationsHtmlElement = d.ContainPaginationsHtmlElement,
                        ContainPaginationsCanonical = d.ContainPaginationsCanonical,
                        Hreflang = d.Hreflang
                    })
                    .ToList());

        foreach (var data in list)
        {
            // A group whose other rows were all filtered out gets an empty list rather than null.
            data.DuplicateUrls = duplicateUrlHashesGroups.TryGetValue(data.HtmlTextHash, out var urls)
                ? urls
                : [];
        }

        return list;
    }

    /// <summary>
    /// Row shape for the second query; BodyTextHash is kept only for grouping and is dropped when
    /// mapped to DuplicateUrl.
    /// </summary>
    private sealed record DuplicateUrlWithHash
    {
        public long BodyTextHash { get; set; }
        public long Id { get; set; }
        public string Url { get; set; }
        public string Hreflang { get; set; }
        public bool ContainPaginationsHtmlElement { get; set; }
        public bool ContainPaginationsCanonical { get; set; }
    }

    public sealed record Duplicate
    {
        public long Id { get; set; }

        /// <summary>
        /// Both hashes are written to JSON as strings through the converter.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long BodyTextHash { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long HtmlTextHash { get; set; }

        public string Url { get; set; }
        public string Hreflang { get; set; }
        public int NumberOfDuplicates { get; set; }
        public List<DuplicateUrl> DuplicateUrls { get; set; }
    }

    public sealed record DuplicateUrl
    {
        public long Id { get; set; }
        public string Url { get; set; }
        public string Hreflang { get; set; }
        public bool ContainPaginationsHtmlElement { get; set; }
        public bool ContainPaginationsCanonical { get; set; }
    }
}
