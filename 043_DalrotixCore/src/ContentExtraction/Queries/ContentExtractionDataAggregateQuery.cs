/*
 * Builds one summary row per extraction key from ContentExtractionData, counting value rows,
 * distinct URLs and the most rows under one URL. Keys whose configured operation is Count, read
 * from the crawl's stored settings, then have their Total replaced by the sum of their purely
 * numeric values. The settings are loaded first because an empty set of Count keys skips the
 * second query.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.ContentExtraction.Queries
{
    /// <summary>
    /// Aggregates ContentExtractionData by KeyHash to get counts per extraction key.
    /// Used to populate the Data Column in the Content Extraction grid,
    /// which expects a single record per key hash with Total/Urls/Columns fields.
    ///
    /// Three-phase approach:
    ///   1. AggregateSql computes Total (number of value rows), Urls, Columns.
    ///   2. A second query computes TotalSum server-side only for Count keys.
    ///   3. Overwrite Total with TotalSum for Count keys.
    /// </summary>
    public class ContentExtractionDataAggregateQuery : ISavedDatabaseQuery<List<ExtractedContentSummary>>
	{
        /// <summary>
        /// Total counts every row for a key, Urls the distinct UrlHash values and Columns the most
        /// rows under one URL; for example, URL A with 3 rows and URL B with 1 row gives Total 4,
        /// Urls 2, Columns 3, while TotalSum starts at 0.
        /// </summary>
        internal const string AggregateSql = @"
                WITH per_url AS (
                    SELECT KeyHash, UrlHash, COUNT(*) AS cnt
                    FROM ContentExtractionData
                    GROUP BY KeyHash, UrlHash
                )
                SELECT KeyHash,
                       SUM(cnt)  AS Total,
                       0         AS TotalSum,
                       COUNT(*)  AS Urls,
                       MAX(cnt)  AS Columns
                FROM per_url
                GROUP BY KeyHash";

        public List<ExtractedContentSummary> Execute(IDbConnection connection, IDbTransaction transaction)
		{
            var countHashes = LoadCountOperationKeyHashes(connection, transaction);

            var result = connection.Query<ExtractedContentSummary>(AggregateSql, transaction: transaction).AsList();

            if (countHashes.Count > 0)
            {
                // The hashes are longs, so joining them gives a numeric IN list such as 12,34.
                var hashList = string.Join(",", countHashes);
                // Only all-digit values are summed: the first GLOB needs a leading digit, which
                // rules out empty strings, the second rejects any non-digit, and the length cap
                // keeps each value below one billion.
                var sumSql = $@"
                    SELECT KeyHash, SUM(CAST(Value AS INTEGER)) AS TotalSum
                    FROM ContentExtractionData
                    WHERE KeyHash IN ({hashList})
                      AND Value IS NOT NULL
                      AND LENGTH(Value) <= 9
                      AND Value GLOB '[0-9]*'
                      AND Value NOT GLOB '*[^0-9]*'
                    GROUP BY KeyHash";

                var sumLookup = connection.Query<KeyHashTotalSum>(sumSql, transaction: transaction)
                    .ToDictionary(r => r.KeyHash, r => r.TotalSum);

                foreach (var summary in result)
                {
                    if (sumLookup.TryGetValue(summary.KeyHash, out var total))
                        summary.TotalSum = total;

                    // A Count key with no numeric values keeps the TotalSum of 0 from the
                    // aggregate, so its Total becomes 0.
                    if (countHashes.Contains(summary.KeyHash))
                        summary.Total = summary.TotalSum;
                }
            }

            return result;
        }
		
		private static HashSet<long> LoadCountOperationKeyHashes(IDbConnection connection, IDbTransaction transaction)
		{
			var serializedSettings = connection.QueryFirstOrDefault<string>(
				"SELECT SerializedSettings FROM WebsiteAuditCrawl LIMIT 1",
				transaction: transaction);

			var hashes = new HashSet<long>();
			// Missing settings, invalid JSON or no extraction items all give an empty set, which
			// leaves every Total as a row count.
			if (string.IsNullOrEmpty(serializedSettings))
				return hashes;

			WebsiteAuditCrawlSettings settings;
			try
			{
				settings = JsonHelper.Deserialize<WebsiteAuditCrawlSettings>(serializedSettings);
			}
			catch (System.Text.Json.JsonException)
			{
				return hashes;
			}

			if (settings?.ContentExtractionItems == null)
				return hashes;

			foreach (var item in settings.ContentExtractionItems)
			{
				// GenerateKeyHash is called before GeneratedKeyHash is read for each item.
				item.GenerateKeyHash();
				if (item.Operation == ContentExtractionOperation.Count)
					hashes.Add(item.GeneratedKeyHash);
			}

			return hashes;
		}

        /// <summary>
        /// Dapper maps the sum query's KeyHash and TotalSum columns onto these properties by name.
        /// </summary>
        private sealed class KeyHashTotalSum
        {
            public long KeyHash { get; set; }
            public long TotalSum { get; set; }
        }
    }
}
