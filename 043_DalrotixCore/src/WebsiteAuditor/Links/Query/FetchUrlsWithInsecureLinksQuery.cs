/*
 * Reads one page of internal HTTPS URLs flagged as linking to mixed protocols, returning each URL
 * with its hash. Execute turns the page settings into LIMIT and OFFSET clauses. Dapper maps each
 * row onto the nested UrlsWithInsecureLink class, whose long hash is written to JSON as a string
 * through LongToStringConverter.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class FetchUrlsWithInsecureLinksQuery : IDatabaseQuery<IEnumerable<FetchUrlsWithInsecureLinksQuery.UrlsWithInsecureLink>>
    {
        private readonly int _pageNumber;
        private readonly int _pageSize;

        public FetchUrlsWithInsecureLinksQuery(int pageNumber = 0, int pageSize = 50)
        {
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public IEnumerable<UrlsWithInsecureLink> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var cmd = $"SELECT " +
                      $" Url, UrlHash " +
                      $"FROM UrlResource " +
                      $"WHERE UrlType = 0 AND Protocol = 'https' AND LinksToMixedProtocol = 1 " +
                      $"LIMIT {_pageSize}";

            // Pages are 1-based. Page 0 and page 1 both start at offset 0, and with a page size of
            // 50, page 3 starts at (3 - 1) * 50 = 100.
            var offsetStart = 0;

            if (_pageNumber > 0)
            {
                offsetStart = (_pageNumber - 1) * _pageSize;
            }

            if (offsetStart > 0)
            {
                cmd += $" OFFSET {offsetStart}";
            }


            return connection.Query<UrlsWithInsecureLink>(cmd);
        }

        public class UrlsWithInsecureLink
        {
            public string Url { get; set; }

            [System.Text.Json.Serialization.JsonConverter(typeof(LongToStringConverter))]
            public long UrlHash { get; set; }
        }
    }
}
