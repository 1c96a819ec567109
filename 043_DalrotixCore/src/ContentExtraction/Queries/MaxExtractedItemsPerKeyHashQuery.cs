/*
 * Finds, for each extraction key hash, the largest number of ContentExtractionData rows that any
 * single URL has for that key. The inner query counts rows per key and URL, and the outer query
 * keeps the maximum per key.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.ContentExtraction.Queries;

/// <summary>
/// Dapper fills this record by column name from the KeyHash and aliased Max columns.
/// </summary>
public sealed record MaxItemsPerKey
{
	public int KeyHash { get; set; }
	public int Max { get; set; }
}

public sealed class MaxExtractedItemsPerKeyHashQuery : IDatabaseQuery<List<MaxItemsPerKey>>
{
	public MaxExtractedItemsPerKeyHashQuery(Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl)
	{
	}

	public List<MaxItemsPerKey> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// For example, a key with 3 rows for one URL and 1 row for another yields Max 3. Keys with
		// no rows at all do not appear in the result.
		var sql = @"SELECT
                            KeyHash,
                            MAX(Count) 'Max'
                        FROM
                            (
                                SELECT
                                    KeyHash,
                                    UrlHash,
                                    COUNT(0) 'Count'
                                FROM
                                    ContentExtractionData
                                GROUP BY
                                    KeyHash,
                                    UrlHash
                                ORDER BY
                                    COUNT(0) DESC
                            )
                        GROUP BY
                            KeyHash";
		return connection
		       .Query<MaxItemsPerKey>(sql, transaction: transaction)
		       .AsList();
	}
}
