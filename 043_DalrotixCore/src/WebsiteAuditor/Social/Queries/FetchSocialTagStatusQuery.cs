/*
 * Counts crawled rows in UrlResource whose UrlType is 0, CrawlStatus is 1 and ContentType is 1, by
 * the state of their Open Graph and X card tags. Each aggregate is computed independently from the
 * row's missing and incomplete flags, and Dapper maps the six column aliases onto SocialTagStatus
 * by name.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Social.Queries;

public sealed class FetchSocialTagStatusQuery : ISavedDatabaseQuery<FetchSocialTagStatusQuery.SocialTagStatus>
{
    /// <summary>
    /// A row is complete only when both flags are 0. For example, rows with (missing, incomplete)
    /// of (0,0), (0,1) and (1,0) give complete 1, incomplete 1 and missing 1. SUM over no matching
    /// rows yields NULL, so COALESCE turns each result into 0.
    /// </summary>
    private const string Sql = """
                               SELECT
                                   COALESCE(SUM(CASE WHEN OpenGraphTagsMissing = 0 AND OpenGraphTagsIncomplete = 0 THEN 1 ELSE 0 END), 0) AS OpenGraphComplete,
                                   COALESCE(SUM(CASE WHEN OpenGraphTagsIncomplete = 1 THEN 1 ELSE 0 END), 0) AS OpenGraphIncomplete,
                                   COALESCE(SUM(CASE WHEN OpenGraphTagsMissing = 1 THEN 1 ELSE 0 END), 0) AS OpenGraphMissing,
                                   COALESCE(SUM(CASE WHEN XCardsMissing = 0 AND XCardsIncomplete = 0 THEN 1 ELSE 0 END), 0) AS XCardsComplete,
                                   COALESCE(SUM(CASE WHEN XCardsIncomplete = 1 THEN 1 ELSE 0 END), 0) AS XCardsIncomplete,
                                   COALESCE(SUM(CASE WHEN XCardsMissing = 1 THEN 1 ELSE 0 END), 0) AS XCardsMissing
                               FROM UrlResource
                               WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1
                               """;

    public SocialTagStatus Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // An aggregate without GROUP BY always returns exactly one row, which QuerySingle
        // requires.
        return connection.QuerySingle<SocialTagStatus>(Sql, transaction: transaction);
    }

    public sealed class SocialTagStatus
    {
        public int OpenGraphComplete { get; set; }

        public int OpenGraphIncomplete { get; set; }

        public int OpenGraphMissing { get; set; }

        public int XCardsComplete { get; set; }

        public int XCardsIncomplete { get; set; }

        public int XCardsMissing { get; set; }
    }
}
