/*
 * Counts crawled rows with ContentType 1 by TwitterCardType, skipping null and 0, and orders them
 * by count descending with ties broken by type. Each row is read as a pair of ints.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Social.Queries;

public sealed class FetchXCardTypesQuery : ISavedDatabaseQuery<List<FetchXCardTypesQuery.XCardTypeCount>>
{
    private const string Sql = """
                               SELECT TwitterCardType AS Type, COUNT(0) AS Count
                               FROM UrlResource
                               WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1
                                   AND TwitterCardType IS NOT NULL AND TwitterCardType <> 0
                               GROUP BY TwitterCardType
                               ORDER BY COUNT(0) DESC, TwitterCardType
                               """;

    public List<XCardTypeCount> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // Rows are read positionally as (type, count). Buffering loads all rows before filtering,
        // and any type value not defined in TwitterCardType is dropped here.
        var results = connection
            .Query<(int, int)>(Sql, transaction: transaction, buffered: true)
            .Where(row => Enum.IsDefined(typeof(TwitterCardType), row.Item1));

        return results.Select(row =>
            {
                // The enum member name is used twice. Type keeps it as is, and Name passes it
                // through SplitCamelCase for display. Select and ToList keep the SQL ordering.
                var cardType = ((TwitterCardType)row.Item1).ToString();
                return new XCardTypeCount
                {
                    Name = cardType.SplitCamelCase(),
                    Type = cardType,
                    Count = row.Item2,
                };
            })
            .ToList();
    }

    public sealed class XCardTypeCount
    {
        public required string Name { get; init; }

        public required string Type { get; init; }

        public required int Count { get; init; }
    }
}
