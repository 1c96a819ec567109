/*
 * Returns one page of duplicate-title groups, each with the URLs that share its title hash.
 * Execute reads the grouped page first. It then fetches the member URLs of all groups in one
 * batched call to DuplicateGroupUrls, groups those rows by TitleHash in memory, and assigns each
 * list back to its group.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateTitlesQuery : IDatabaseQuery<List<DuplicateTitles>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    internal FetchDuplicateTitlesQuery(long websiteAuditCrawlId, int pageNumber, int pageSize)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateTitles> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var skip = (_pageNumber - 1) * _pageSize;
        var duplicateTitles = connection.Query<DuplicateTitles>($@"
                SELECT Id, Url, Title, TitleHash, COUNT(0) as NumberOfDuplicates
                FROM UrlResource
                WHERE DuplicateTitleCount > 0
                GROUP BY TitleHash
                HAVING COUNT(0) > 1
                ORDER BY TitleHash
                LIMIT {_pageSize}
                OFFSET {skip}", new {}, transaction: transaction)
            .AsList();

        // An empty page returns at once, so the batched query never runs with empty hash and id
        // lists.
        if (duplicateTitles.Count == 0)
        {
            return duplicateTitles;
        }

        // The SQL filters on @Hashes and @ExcludeIds, and the two selectors supply each group's
        // TitleHash and Id. Rows come back ordered by TitleHash then URL, and GroupBy keeps that
        // order within each key, so every list stays sorted by URL.
        var dupUrlsByTitleHash = DuplicateGroupUrls.Query<DuplicateTitles, DuplicateUrlWithHash>(connection, transaction, @"
                SELECT TitleHash, Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical
                FROM UrlResource
                WHERE TitleHash IN @Hashes AND DuplicateTitleCount > 0 AND Id NOT IN @ExcludeIds
                ORDER BY TitleHash, URL", duplicateTitles, d => d.TitleHash, d => d.Id)
            .GroupBy(d => d.TitleHash)
            .ToDictionary(g => g.Key, g => g.Select(d => new DuplicateUrl { Url = d.Url, ContainPaginationsHtmlElement = d.ContainPaginationsHtmlElement, ContainPaginationsCanonical = d.ContainPaginationsCanonical }).ToList());

        foreach (var duplicateTitle in duplicateTitles)
        {
            // A group with no matching rows gets an empty list, never null.
            duplicateTitle.DuplicateUrls = dupUrlsByTitleHash.TryGetValue(duplicateTitle.TitleHash, out var urls) ? urls : [];
        }

        return duplicateTitles;
    }

    /// <summary>
    /// Carries the hash alongside each URL so the batched rows can be split back into their groups.
    /// </summary>
    private sealed record DuplicateUrlWithHash
    {
        public long TitleHash { get; set; }
        public string? Url { get; set; }
        public bool ContainPaginationsHtmlElement { get; set; }
        public bool ContainPaginationsCanonical { get; set; }
    }
}
