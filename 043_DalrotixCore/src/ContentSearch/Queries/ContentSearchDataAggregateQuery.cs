/*
 * Sums ContentSearchData per KeyHash, returning each key's total match Count and, through a
 * correlated subquery, how many distinct URLs had a positive count. Rows are ordered by total
 * descending then Term and mapped through Dapper to ExtractedContentSummary.
 */
using Dapper;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.ContentSearch.Queries
{
    public class ContentSearchDataAggregateQuery : ISavedDatabaseQuery<List<ExtractedContentSummary>>
    {
        public List<ExtractedContentSummary> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return connection.Query<ExtractedContentSummary>(
                @"SELECT csd.KeyHash,
SUM(csd.Count) AS Total,
(SELECT COUNT(DISTINCT(UrlHash))
FROM ContentSearchData WHERE KeyHash = csd.KeyHash AND COUNT > 0) AS Urls
FROM ContentSearchData csd
GROUP BY csd.KeyHash
ORDER BY Total DESC, Term",
                transaction: transaction)
                .AsList();
        }
    }
}
