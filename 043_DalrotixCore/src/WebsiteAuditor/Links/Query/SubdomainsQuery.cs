/*
 * Lists hosts of URL resources flagged as subdomains, with a count of URLs per host, highest count
 * first, one page at a time. The page size is written straight into the LIMIT clause, and an
 * OFFSET follows when the page is past the first.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class SubdomainsQuery : IDatabaseQuery<List<Subdomain>>
    {
        private readonly int _pageNumber;
        private readonly int _pageSize;

        public SubdomainsQuery(long websiteAuditCrawlId, int pageNumber = 0, int pageSize = 25)
        {
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public List<Subdomain> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var query = $@"SELECT u.Host as Domain, COUNT(u.Host) as Links
                                    FROM UrlResource u
                                    WHERE u.IsSubDomain = 1
                                    GROUP BY u.Host
                                    ORDER BY Links DESC
                                    LIMIT {_pageSize} ";

            // Pages 0 and 1 both start at offset 0. Page 3 with size 25 starts at (3 - 1) * 25 =
            // 50.
            var offset = 0;
            if (this._pageNumber > 0)
            {
                offset = (this._pageNumber - 1) * _pageSize;
            }
            if (offset > 0)
            {
                query += $" OFFSET {offset}";
            }

            return connection.Query<Subdomain>(query, new { UrlType = UrlType.External }, transaction: transaction).AsList();
        }
    }

    /// <summary>
    /// Domain is the host; Links is the number of UrlResource rows with that host.
    /// </summary>
    public sealed record Subdomain
    {
        public string Domain { get; set; }

        public int Links { get; set; }
    }
}
