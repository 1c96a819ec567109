/*
 * Builds a page of meta description groups that occur on more than one URL, each with the list of
 * its other URLs. A first query groups rows flagged with DuplicateMetaDescriptionCount > 0 by
 * MetaDescriptionHash, keeps groups with more than one row and pages them in hash order. Id, Url
 * and MetaDescription are selected alongside the count. A second query, run through
 * DuplicateGroupUrls, fetches the URLs for every hash on the page while leaving out those Ids, and
 * the rows are grouped by hash and attached to their group.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
public sealed class FetchDuplicateMetaDescriptionsQuery : IDatabaseQuery<List<FetchDuplicateMetaDescriptionsQuery.DuplicateMetaDescriptions>>
{
    public sealed record DuplicateMetaDescriptions
    {
        public long Id { get; set; }
        public string Url { get; set; }
        public string MetaDescription { get; set; }

        /// <summary>
        /// The hash is written to JSON as a string through LongToStringConverter.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.LongToStringConverter))]
        public long MetaDescriptionHash { get; set; }
        public int NumberOfDuplicates { get; set; }
        public List<DuplicateMetaDescriptionsUrl> DuplicateUrls { get; set; }
    }

    public sealed record DuplicateMetaDescriptionsUrl
    {
        public string Url { get; set; }
        public bool ContainPaginationsHtmlElement { get; set; }
        public bool ContainPaginationsCanonical { get; set; }
    }

    /// <summary>
    /// Row shape for the second query only; it keeps the hash so each row can be sorted back into
    /// its group, and the hash is dropped when building DuplicateMetaDescriptionsUrl.
    /// </summary>
    private sealed record DuplicateMetaDescriptionsUrlWithHash
    {
        public long MetaDescriptionHash { get; set; }
        public string Url { get; set; }
        public bool ContainPaginationsHtmlElement { get; set; }
        public bool ContainPaginationsCanonical { get; set; }
    }

    private readonly int _pageNumber;
    private readonly int _pageSize;

    internal FetchDuplicateMetaDescriptionsQuery(long websiteAuditCrawlId, int pageNumber, int pageSize)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateMetaDescriptions> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Same 1-based paging as the by-URL queries: page 2 with size 50 skips the first 50
        // groups.
        var offset = (_pageNumber - 1) * _pageSize;
        var duplicates = connection.Query<DuplicateMetaDescriptions>($@"
                SELECT Id, Url, MetaDescription, MetaDescriptionHash, COUNT(0) as NumberOfDuplicates
                FROM UrlResource
                WHERE DuplicateMetaDescriptionCount > 0
                GROUP BY MetaDescriptionHash
                HAVING COUNT(0) > 1
                ORDER BY MetaDescriptionHash
                LIMIT {_pageSize}
                OFFSET {offset}", transaction: transaction).AsList();
        // Returning early on an empty page also skips the second query with empty @Hashes and
        // @ExcludeIds lists.
        if (duplicates.Count == 0)
            return duplicates;
        // DuplicateGroupUrls gets the groups plus selectors for hash and Id, matching @Hashes and
        // @ExcludeIds. Ordering by hash and then URL leaves each group's list sorted by URL,
        // because GroupBy keeps the input order within a group.
        var urlGroups = DuplicateGroupUrls
                .Query<DuplicateMetaDescriptions, DuplicateMetaDescriptionsUrlWithHash>(connection, transaction: transaction,
                        $@"
                SELECT MetaDescriptionHash, Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical
                FROM UrlResource
                WHERE MetaDescriptionHash IN @Hashes AND DuplicateMetaDescriptionCount > 0 AND Id NOT IN @ExcludeIds
                ORDER BY MetaDescriptionHash, URL",
                        duplicates,
                        d => d.MetaDescriptionHash,
                        d => d.Id)
                .GroupBy(d => d.MetaDescriptionHash)
                .ToDictionary(g => g.Key,
                        g => g.Select(d => new DuplicateMetaDescriptionsUrl
                                { Url = d.Url, ContainPaginationsHtmlElement = d.ContainPaginationsHtmlElement, ContainPaginationsCanonical = d.ContainPaginationsCanonical })
                            .ToList());
        foreach (var duplicate in duplicates)
        {
            // A group whose other URLs were all filtered out gets an empty list, not null.
            duplicate.DuplicateUrls = urlGroups.TryGetValue(duplicate.MetaDescriptionHash, out var groupedUrls)
                    ? groupedUrls
                    : [];
        }
        return duplicates;
    }
}
