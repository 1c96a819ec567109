/*
 * Pages through groups of URLs that share a NormalisedUrlHash and have a DuplicateUrlCount above
 * zero, returning one representative row per group along with the group's size. For each group on
 * the page, a second query lists the other member URLs with their pagination flags, so a page of N
 * groups costs N+1 queries.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateUrlQuery : IDatabaseQuery<List<FetchDuplicateUrlQuery.Duplicate>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    internal FetchDuplicateUrlQuery(long websiteAuditCrawlId, int pageNumber, int pageSize)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<Duplicate> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // Page numbers start at 1; for example, page 3 with a page size of 50 skips the first 100
        // groups.
        var offset = (_pageNumber - 1) * _pageSize;

        // Id and Url are not aggregated, so SQLite takes them from one row of each group; the
        // follow-up query excludes that same Id.
        var duplicates = connection.Query<Duplicate>($"""

                SELECT Id, Url, NormalisedUrlHash, COUNT(0) as NumberOfDuplicates
                FROM UrlResource
                WHERE DuplicateUrlCount > 0
                GROUP BY NormalisedUrlHash
                HAVING COUNT(0) > 1
                ORDER BY NormalisedUrlHash
                LIMIT {_pageSize}
                OFFSET {offset}
        """, new { }, transaction).AsList();

        foreach (var duplicate in duplicates)
        {
            duplicate.DuplicateUrls = connection.Query<DuplicateUrl>("""
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical
                    FROM UrlResource
                    WHERE NormalisedUrlHash = @NormalisedUrlHash AND DuplicateUrlCount > 0 AND Id <> @Id
                    ORDER BY URL
                """, new
            {
                duplicate.NormalisedUrlHash,
                duplicate.Id
            }, transaction).AsList();
        }

        return duplicates;
    }

    public sealed record Duplicate
    {
        public long Id { get; set; }

        /// <summary>
        /// Serialised to JSON through LongToStringConverter.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long NormalisedUrlHash { get; set; }
        
        public string Url { get; set; }
        
        public int NumberOfDuplicates { get; set; }
        
        public List<DuplicateUrl> DuplicateUrls { get; set; }
    }

    public class DuplicateUrl
    {
        public string Url { get; set; }
        
        public bool ContainPaginationsHtmlElement { get; set; }
        
        public bool ContainPaginationsCanonical { get; set; }
    }
}
