/*
 * Pages through groups of URL resources that share a header-one hash. Each group comes back with
 * one representative row, the group's size and the list of its other URLs. Execute runs one
 * grouping query for the requested page, then one further query per returned group to fill
 * DuplicateUrls. Both queries use the caller's connection and transaction. The nested records are
 * the row shapes Dapper maps those two queries onto.
 */
using System.Data;
using System.Text.Json.Serialization;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateHeaderOneQuery : IDatabaseQuery<List<FetchDuplicateHeaderOneQuery.DuplicateHeader1s>>
{
    private readonly long _websiteAuditCrawlId;
    private readonly int _pageNumber;
    private readonly int _pageSize;

    internal FetchDuplicateHeaderOneQuery(long websiteAuditCrawlId, int pageNumber, int pageSize)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateHeader1s> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The page number is 1-based, so page 1 gives offset 0, and page 3 with size 20 gives
        // offset 40, which returns groups 41 to 60.
        var offset = (_pageNumber - 1) * _pageSize;

        // Groups with a single row are dropped by the HAVING clause. Ordering by hash keeps the
        // pages stable across calls.
        var groupHeader1s = connection
            .Query<DuplicateHeader1s>(
                $"""
                
                            SELECT Id, Url, Header1, Header1Hash, COUNT(0) as NumberOfDuplicates
                            FROM UrlResource
                            WHERE DuplicateH1Count > 0
                            GROUP BY Header1Hash
                            HAVING COUNT(0) > 1
                            ORDER BY Header1Hash
                            LIMIT {_pageSize}
                            OFFSET {offset}
                            """, new { WebsiteAuditCrawlId = _websiteAuditCrawlId }, transaction).AsList();

        // This issues one extra query per group on the page. Excluding the group's own Id keeps
        // the representative URL out of its own duplicate list.
        foreach (var gH1 in groupHeader1s)
        {
            gH1.DuplicateUrls = connection.Query<DuplicateHeader1Url>(
                """
                        SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical
                        FROM UrlResource
                        WHERE Header1Hash = @Header1Hash AND DuplicateH1Count > 0 AND Id <> @Id
                        ORDER BY URL
                        """, new { WebsiteAuditCrawlId = _websiteAuditCrawlId, Header1Hash = gH1.Header1Hash, Id = gH1.Id }, transaction).AsList();
        }

        return groupHeader1s;
    }


    public sealed record DuplicateHeader1s
    {
        public long Id { get; set; }
        public string Url { get; set; }
        public string Header1 { get; set; }
        
        [JsonConverter(typeof(LongToStringConverter))]
        public long Header1Hash { get; set; }
        /// <summary>
        /// This is the COUNT of rows in the group, including the representative row.
        /// </summary>
        public int NumberOfDuplicates { get; set; }
        public List<DuplicateHeader1Url> DuplicateUrls { get; set; }
    }

    public sealed record DuplicateHeader1Url
    {
        public string Url { get; set; }
        public bool ContainPaginationsHtmlElement { get; set; }
        public bool ContainPaginationsCanonical { get; set; }
    }
}
