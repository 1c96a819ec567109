/*
 * Counts the crawled pages once, then groups the Google-feature structured data objects by feature
 * and format in SQL, and fills in each group's UrlsWithout from those two counts in C#. Both
 * queries run on the caller's connection and transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.StructuredData.Queries
{
    /// <summary>
    /// Aggregates the structured-data objects that are Google search features, per feature and
    /// format, with their Google validation errors and warnings and the pages without the feature.
    /// </summary>
    public sealed class FetchGoogleTypesAggregateQuery : ISavedDatabaseQuery<List<SchemaTypeCountItem>>
    {
        public List<SchemaTypeCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Only rows with UrlType 0, CrawlStatus 1 and ContentType 1 count here; this total is
            // the base that UrlsWithout subtracts from.
            var allUrlCount = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1", null, transaction);

            var sql = @"SELECT
        GoogleSearchFeature, Format,
        SUM(GoogleValidationErrors) as GoogleValidationErrors,
        SUM(GoogleValidationWarnings) as GoogleValidationWarnings,
        COUNT(0) as Count,
        COUNT(DISTINCT UrlHash) as Urls,
        COUNT(DISTINCT IFNULL(EntityId, 'No Id!')) as Ids
        FROM StructuredDataObject
        WHERE IsGoogleFeature = 1 AND GoogleSearchFeature IS NOT NULL
        GROUP BY GoogleSearchFeature, Format
        ORDER BY GoogleValidationErrors DESC, Count DESC";

            var googleTypes = connection.Query<SchemaTypeCountItem>(sql, null, transaction).AsList();
            foreach (var googleType in googleTypes)
            {
                // For example, 120 counted pages and a feature found on 45 distinct UrlHash values
                // gives UrlsWithout = 75.
                googleType.UrlsWithout = allUrlCount - googleType.Urls;
            }

            return googleTypes;
        }
    }
}
