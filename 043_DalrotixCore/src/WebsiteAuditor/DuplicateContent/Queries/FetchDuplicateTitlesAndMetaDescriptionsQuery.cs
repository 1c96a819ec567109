/*
 * Lists groups of UrlResource rows flagged as duplicates that share both a meta description hash
 * and a title, one page of groups at a time. Execute first fetches the page of groups with a
 * representative row for each, then runs one more query per group to fill DuplicateUrls with the
 * group's other rows. Both steps use the caller's connection and transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

/// <summary>
/// Returns one group per shared meta description hash and title, with the pages sharing it. Groups with only
/// one flagged page are dropped by HAVING.
/// </summary>
public sealed class FetchDuplicateTitlesAndMetaDescriptionsQuery : IDatabaseQuery<List<FetchDuplicateTitlesAndMetaDescriptionsQuery.DuplicateTitleAndMetaDescription>>
{
    /// <summary>
    /// Page number is 1-based; page size is the number of groups per page, not the number of rows.
    /// </summary>
    private readonly int _pageNumber;
    private readonly int _pageSize;

    internal FetchDuplicateTitlesAndMetaDescriptionsQuery(long websiteAuditCrawlId, int pageNumber, int pageSize)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateTitleAndMetaDescription> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page 3 with size 20 skips 40 groups, so page 1 skips none.
        var skip = (_pageNumber - 1) * _pageSize;

        // Id, Url and MetaDescription are not grouped, so SQLite takes them from an
        // arbitrary row of each group; that row acts as the group's representative.
        var duplicatedTitlesAndMetaDescriptions = connection.Query<DuplicateTitleAndMetaDescription>($@"
                SELECT Id, Url, Title, MetaDescription, MetaDescriptionHash, COUNT(0) as NumberOfDuplicates
                FROM UrlResource
                WHERE DuplicateTitleAndMetaDescriptionCount > 0
                GROUP BY MetaDescriptionHash, Title
                HAVING COUNT(0) > 1
                ORDER BY MetaDescriptionHash, Title
                LIMIT {_pageSize}
                OFFSET {skip}", new {}, transaction: transaction)
            .AsList();

        // Each group costs one more query, so a page of 20 groups runs 21 queries in all.
        foreach (var duplicatedTitleAndMetaDescription in duplicatedTitlesAndMetaDescriptions)
        {
            // IS rather than = lets a NULL title match the group that GROUP BY forms for NULL
            // titles. Excluding the representative's Id leaves NumberOfDuplicates minus one URLs,
            // such as 2 for a group of 3.
            duplicatedTitleAndMetaDescription.DuplicateUrls = connection.Query<DuplicateTitleAndMetaDescriptionUrl>(@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical
                    FROM UrlResource
                    WHERE MetaDescriptionHash = @MetaDescriptionHash AND Title IS @Title AND DuplicateTitleAndMetaDescriptionCount > 0 AND Id <> @Id
                    ORDER BY URL", new
                    {
                        MetaDescriptionHash = duplicatedTitleAndMetaDescription.MetaDescriptionHash,
                        Title = duplicatedTitleAndMetaDescription.Title,
                        Id = duplicatedTitleAndMetaDescription.Id
                    }, transaction)
                .AsList();
        }

        return duplicatedTitlesAndMetaDescriptions;
    }

    /// <summary>
    /// Dapper fills these properties by column name, so NumberOfDuplicates must match the COUNT
    /// alias.
    /// </summary>
    public sealed record DuplicateTitleAndMetaDescription
    {
        public long Id { get; set; }
        public string? Url { get; set; }
        public string? Title { get; set; }
        public string? MetaDescription { get; set; }
        public long MetaDescriptionHash { get; set; }
        public int NumberOfDuplicates { get; set; }
        public List<DuplicateTitleAndMetaDescriptionUrl>? DuplicateUrls { get; set; }
    }

    /// <summary>
    /// One other page in a group, with its two pagination flags.
    /// </summary>
    public sealed record DuplicateTitleAndMetaDescriptionUrl
    {
        public string? Url { get; set; }
        public bool ContainPaginationsHtmlElement { get; set; }
        public bool ContainPaginationsCanonical { get; set; }
    }
}
