/*
 * Reads one page of internal URLs whose VulnerableLinks count is above zero, returning each URL
 * with its hash. Execute builds LIMIT and OFFSET from the page settings. Dapper maps the rows onto
 * the nested UrlsWithTabnappingLink class, whose hash is serialised to JSON as a string via
 * LongToStringConverter.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class FetchUrlsWithTabnappingLinksQuery : IDatabaseQuery<IEnumerable<FetchUrlsWithTabnappingLinksQuery.UrlsWithTabnappingLink>>
    {
        private readonly int _pageNumber;
        private readonly int _pageSize;

        public FetchUrlsWithTabnappingLinksQuery(int pageNumber = 0, int pageSize = 50)
        {
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public IEnumerable<UrlsWithTabnappingLink> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var cmd = $"SELECT " +
                      $" Url, UrlHash " +
                      $"FROM UrlResource " +
                      $"WHERE UrlType = 0 AND VulnerableLinks > 0 " +
                      $"LIMIT {_pageSize}";

            var offsetStart = 0;

            if (_pageNumber > 0)
            {
                offsetStart = (_pageNumber - 1) * _pageSize;
            }

            // OFFSET is appended only when it is positive. A zero or negative page number, or page
            // 1, therefore yields the first page, while page 2 with size 50 adds OFFSET 50.
            if (offsetStart > 0)
            {
                cmd += $" OFFSET {offsetStart}";
            }


            return connection.Query<UrlsWithTabnappingLink>(cmd);
        }

        public class UrlsWithTabnappingLink
        {
            public string Url { get; set; }

            [System.Text.Json.Serialization.JsonConverter(typeof(LongToStringConverter))]
            public long UrlHash { get; set; }
        }
    }
}
