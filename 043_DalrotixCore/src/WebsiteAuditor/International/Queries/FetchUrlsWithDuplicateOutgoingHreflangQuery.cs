/*
 * Pages through UrlResource rows flagged with duplicate outgoing hreflang annotations, ordered by
 * host and then URL. For each row it also loads the URLs that the row annotates through
 * HreflangAnnotation. One query fetches the page, then one more query runs for each returned row,
 * so a full page of 50 costs 51 round trips on the same connection and transaction.
 */
using Dapper;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public sealed class FetchUrlsWithDuplicateOutgoingHreflangQuery : IDatabaseQuery<List<HreflangUrl>>
    {
        private readonly int _pageNumber;
        private readonly int _pageSize;

        
        public FetchUrlsWithDuplicateOutgoingHreflangQuery(int pageNumber = 0, int pageSize = 50)
        {
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }
        
        public List<HreflangUrl> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            var sqlUrlsWithDuplicateHrefLangs = $@"SELECT Url, UrlHash, Host, Hreflang
                        FROM UrlResource
                        WHERE ContainsDuplicateOutgoingHreflangAnnotations = 1
                        ORDER BY Host, Url
                        LIMIT {_pageSize}";

            // Turns the 1-based page number into a row offset: page 3 with size 50 gives (3-1)*50
            // = 100, while page 0, page 1 or any negative value gives 0.
            var pageNumber = 0;

            (pageNumber) = ((_pageNumber > 0))?((_pageNumber - 1) * _pageSize):(pageNumber);

            var sqlUrlsWithOffset = $"{sqlUrlsWithDuplicateHrefLangs}";

            // With offset 0 no OFFSET clause is added, so the first page is served by LIMIT alone.
            if (pageNumber > 0)
                sqlUrlsWithOffset += $" OFFSET {pageNumber}";

            var result = connection.Query<HreflangUrl>(sqlUrlsWithOffset, transaction: transaction)
                .AsList();

            const string sqlOutgoingHrefLangs = @"SELECT u.Url, u.Hreflang
                                FROM UrlResource u
                                JOIN HreflangAnnotation h ON h.UrlHash = u.UrlHash
                                WHERE h.ParentUrlHash = @UrlHash";

            foreach (var url in result)
            {
                var urls = connection.Query<HreflangUrl>(sqlOutgoingHrefLangs, new {url.UrlHash}, transaction: transaction)
                    .AsList();

                // AddRange needs ChildrenHreflangUrls to be non-null on every HreflangUrl that
                // Dapper maps.
                url.ChildrenHreflangUrls.AddRange(urls);
            }

            return result;
        }
                
    }
}
